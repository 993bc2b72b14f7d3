using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
	/// <summary>Вход процесса: состав, ветки и привязки — для слияния.</summary>
	public class HubReleasesMergeInitObject
	{
		/// <summary>
		/// Passed to the common merge process unchanged, like every other field of this input.
		/// </summary>
		public long ProjectId { get; set; }

		/// <summary>Ветка-источник — содержит готовую работу.</summary>
		public string From { get; set; }

		/// <summary>Ветка-цель — куда подливают.</summary>
		public string To { get; set; }

		/// <summary>Опорная ветка сравнения (база).</summary>
		public string Base { get; set; }

		/// <summary>Строгость проверки базы в источнике.</summary>
		public bool? Gate { get; set; }

		public string Tag { get; set; }

		/// <summary>Состав по репозиториям.</summary>
		public string[] CodeRepositories { get; set; }

		/// <summary>Ветка-источник для состава по репозиториям.</summary>
		public string CodeFrom { get; set; }

		/// <summary>Ветка-цель для состава по репозиториям.</summary>
		public string CodeTo { get; set; }

		/// <summary>База для состава по репозиториям.</summary>
		public string CodeBase { get; set; }

		/// <summary>Номер версии для состава по репозиториям.</summary>
		public string CodeTag { get; set; }

		/// <summary>Создать отсутствующую ветку источника для состава по репозиториям.</summary>
		public bool? CodeCreate { get; set; }
	}

	/// <summary>Контекст процесса: раскладка веток слоям и пометки задач.</summary>
	public class HubReleasesMergeContext
	{
		/// <summary>Ветка-источник — содержит готовую работу.</summary>
		public string From { get; set; }

		/// <summary>Ветка-цель — куда подливают.</summary>
		public string To { get; set; }

		public string Tag { get; set; }

		/// <summary>Слои и раскладка веток.</summary>
		public JArray Layers { get; set; }

		/// <summary>Помеченные задачи.</summary>
		public List<string> Marked { get; set; }

		/// <summary>Задачи, которые пометить не удалось.</summary>
		public List<string> MarkFailed { get; set; }
	}

	/// <summary>
	/// Every field is copied from Context, which holds the common process's result, not this input.
	/// </summary>
	public class HubReleasesMergeProcessResult
	{
		public string From { get; set; }
		public string To { get; set; }
		public string Tag { get; set; }
		public JArray Layers { get; set; }
		public List<string> Marked { get; set; }
		public List<string> MarkFailed { get; set; }
	}

	/// <summary>
	/// No code here is set by this class; an error arrives already coded from the common merge
	/// process.
	/// </summary>
	public class HubReleasesMergeErrors
	{
		[Description("Проекта нет — удалён или ссылка устарела")]
		public const string ProjectNotFound = nameof(ProjectNotFound);

		[Description("Для слияния нужны две разные ветки")]
		public const string MergeBranchesInvalid = nameof(MergeBranchesInvalid);

		[Description("У проекта нет слоёв с репозиторием")]
		public const string ProjectHasNoLayers = nameof(ProjectHasNoLayers);

		[Description("Репозитория нет в реестре кода")]
		public const string RepositoryNotFound = nameof(RepositoryNotFound);

		[Description("Ветка-источник не содержит базу — сначала подлив базы в источник; ничего не запушено")]
		public const string MergeGate = nameof(MergeGate);

		[Description("Конфликты слияния — разрешить в ветке-источнике и повторить; ничего не запушено")]
		public const string MergeConflict = nameof(MergeConflict);
	}

	/// <summary>
	/// Слияние веток релиза: оболочка над общим процессом слияния; результат — раскладка веток по слоям
	/// и пометки задач.
	/// </summary>
	[Process("Hub.Releases.Merge")]
	public class HubReleasesMerge : BaseTypedProcess<HubReleasesMergeInitObject, HubReleasesMergeContext, HubReleasesMergeProcessResult>
	{
		public HubReleasesMerge(JToken initObject, JObject session) : base(initObject, session)
		{
		}

		public override string Layer => "platform";

		public StartDefinition Start()
		{
			return new StartDefinition("Start")
			{
				GetNextStage = () => CommonCall
			};
		}

		public EndDefinition Failed()
		{
			return new EndDefinition("Failed")
			{
				GetData = stage => FailedResult(Error)
			};
		}

		public EndDefinition Success()
		{
			return new EndDefinition("Success")
			{
				GetData = stage => SuccessResult<HubReleasesMergeProcessResult>(new HubReleasesMergeProcessResult
				{
					From = Context.From,
					To = Context.To,
					Tag = Context.Tag,
					Layers = Context.Layers,
					Marked = Context.Marked,
					MarkFailed = Context.MarkFailed
				})
			};
		}

		/// <summary>
		/// Only a wrapper: all input fields are passed through as they are, nulls included, and
		/// this process runs no checks of its own.
		/// </summary>
		public SubDefinition<HubCommonReleasesMergeInitObject, HubCommonReleasesMergeProcessResult> CommonCall()
		{
			return new SubDefinition<HubCommonReleasesMergeInitObject, HubCommonReleasesMergeProcessResult>("Сливаем ветки")
			{
				GetData = stage => new HubCommonReleasesMergeInitObject
				{
					ProjectId = InitObject.ProjectId,
					From = InitObject.From,
					To = InitObject.To,
					Base = InitObject.Base,
					Gate = InitObject.Gate,
					Tag = InitObject.Tag,
					CodeRepositories = InitObject.CodeRepositories,
					CodeFrom = InitObject.CodeFrom,
					CodeTo = InitObject.CodeTo,
					CodeBase = InitObject.CodeBase,
					CodeTag = InitObject.CodeTag,
					CodeCreate = InitObject.CodeCreate,
				},
				GetNextStage = result =>
				{
					// Values come from the sub-process result, not from InitObject, so the
					// response reports what the common process returned.
					Context.From = result.From;
					Context.To = result.To;
					Context.Tag = result.Tag;
					Context.Layers = result.Layers;
					// Marked and MarkFailed are copied as returned; the lists are neither merged
					// nor filtered here.
					Context.Marked = result.Marked;
					Context.MarkFailed = result.MarkFailed;

					return Success;
				},
				GetNextErrorStage = () =>
				{
					// Every sub-process error ends in Failed. No error code is remapped here, so
					// the caller sees whatever Error holds after the call.
					return Failed;
				}
			};
		}
	}
}
