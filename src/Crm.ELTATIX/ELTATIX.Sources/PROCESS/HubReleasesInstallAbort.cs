/*
 * Aborts one release installation that is still running. Start hands off to InstallGet, which
 * loads the record into Context.Install. InstallGet either fails with a process error code or
 * moves to InstallFailed, which patches the record. InstallFailed then goes to OperationAbort,
 * which closes the linked operation log, and only when the record has an OperationId. Every
 * failure path sets Error before routing to Failed, which reports it.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CRUD.Core.Contract;
using CRUD.Models.ReleaseInstall;
using CRUD.Models.ServerOperation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
	/// <summary>Вход процесса: какую установку прервать.</summary>
	public class HubReleasesInstallAbortInitObject
	{
		/// <summary>Id записи установки.</summary>
		[Required]
		public long InstallId { get; set; }

		/// <summary>Причина/комментарий.</summary>
		public string Comment { get; set; }
	}

	/// <summary>Контекст процесса.</summary>
	public class HubReleasesInstallAbortContext
	{
		/// <summary>
		/// Set by InstallGet; InstallFailed and OperationAbort read its OperationId, so they depend
		/// on InstallGet having run first.
		/// </summary>
		public ReleaseInstallEntity Install { get; set; }
	}

	public class HubReleasesInstallAbortProcessResult
	{
		public long InstallId { get; set; }
		public string Status { get; set; }
	}

	public class HubReleasesInstallAbortErrors
	{
		/// <summary>
		/// Each code's value equals its own name through nameof, so callers compare against the
		/// constant name.
		/// </summary>
		[Description("Установки нет — удалена или ссылка устарела")]
		public const string InstallNotFound = nameof(InstallNotFound);

		[Description("Прервать можно только идущую установку (installing)")]
		public const string InstallNotInstalling = nameof(InstallNotInstalling);
	}

	/// <summary>
	/// Аварийный останов идущей установки (installing): процесс помечает запись установки
	/// и, если есть, журнал операции статусом aborted.
	/// </summary>
	[Process("Hub.Releases.Install.Abort")]
	public class HubReleasesInstallAbort : BaseTypedProcess<HubReleasesInstallAbortInitObject, HubReleasesInstallAbortContext, HubReleasesInstallAbortProcessResult>
	{
		public HubReleasesInstallAbort(JToken initObject, JObject session) : base(initObject, session)
		{
		}

		public override string Layer => "platform";

		/// <summary>
		/// There is no validation stage; the first step is loading the record.
		/// </summary>
		public StartDefinition Start()
		{
			return new StartDefinition("Start")
			{
				GetNextStage = () => InstallGet
			};
		}

		/// <summary>
		/// Reports whatever Error the preceding stage assigned, remapped or as returned by the CRUD
		/// call.
		/// </summary>
		public EndDefinition Failed()
		{
			return new EndDefinition("Failed")
			{
				GetData = stage => FailedResult(Error)
			};
		}

		/// <summary>
		/// InstallId comes from the input rather than the loaded record, and Status is the fixed
		/// string "aborted".
		/// </summary>
		public EndDefinition Success()
		{
			return new EndDefinition("Success")
			{
				GetData = stage => SuccessResult<HubReleasesInstallAbortProcessResult>(new HubReleasesInstallAbortProcessResult
				{
					InstallId = InitObject.InstallId,
					Status = "aborted"
				})
			};
		}

		/// <summary>Запись установки: решает, есть ли что прерывать.</summary>
		public CRUDGet<ReleaseInstallEntity> InstallGet()
		{
			return new CRUDGet<ReleaseInstallEntity>("Получаем установку")
			{
				GetData = stage => new CRUDGetRequest
				{
					Id = InitObject.InstallId
				},
				GetNextStage = result =>
				{
					// Kept so the later stages can see the record's OperationId without loading it
					// again.
					Context.Install = result.Model;

					// Any other status fails, including "aborted", so a second abort of the same
					// installation is rejected instead of patching it again.
					if (Context.Install.Status != "installing")
					{
						Error = SALError.Create(HubReleasesInstallAbortErrors.InstallNotInstalling,
							$"Установка #{InitObject.InstallId} в статусе {Context.Install.Status}: прерывается только installing");

						return Failed;
					}

					// Despite its name, this stage writes "aborted", not a failed status.
					return InstallFailed;
				},
				GetNextErrorStage = () =>
				{
					// Only the "EntityNotFound" code is translated into this process's
					// InstallNotFound; other errors keep their original Error and get no stage
					// chosen here.
					if (Error.Code == "EntityNotFound")
					{
						Error = SALError.Create(HubReleasesInstallAbortErrors.InstallNotFound, $"Установки #{InitObject.InstallId} нет");

						return Failed;
					}

					return null;
				}
			};
		}

		/// <summary>Запись установки: статус aborted, время завершения.</summary>
		public CRUDUpdate<ReleaseInstallEntity> InstallFailed()
		{
			// Only Status and FinishedAt are patched, with FinishedAt in UTC; other fields of the
			// record stay as they were.
			return new CRUDUpdate<ReleaseInstallEntity>("Установка прервана")
			{
				GetData = stage => CRUDPatch.Of<ReleaseInstallEntity>(InitObject.InstallId)
					.Set(x => x.Status, "aborted")
					.Set(x => x.FinishedAt, DateTime.UtcNow),
				GetNextStage = result =>
				{
					// Installs without a linked operation finish right after their own record is
					// patched.
					if (!Context.Install.OperationId.HasValue)
						return Success;

					return OperationAbort;
				}
			};
		}

		/// <summary>Журнал операции: aborted — чтобы журнал показал, чем закончилась установка.</summary>
		public CRUDUpdate<ServerOperationEntity> OperationAbort()
		{
			return new CRUDUpdate<ServerOperationEntity>("Журнал операции: прервана")
			{
				GetData = stage =>
				{
					// Records who aborted: the session's AuthId, or "system" when the session has
					// none.
					var who = Session["AuthId"]?.ToString() ?? "system";

					// The summary names who aborted and appends ": " plus the comment only when
					// the comment isn't blank, so an empty comment leaves no trailing colon.
					return CRUDPatch.Of<ServerOperationEntity>(Context.Install.OperationId.Value)
						.Set(x => x.Status, "aborted")
						.Set(x => x.Summary, "установка прервана (" + who + ")" + (string.IsNullOrWhiteSpace(InitObject.Comment) ? "" : ": " + InitObject.Comment))
						.Set(x => x.FinishedAt, DateTime.UtcNow);
				},
				GetNextStage = result =>
				{
					return Success;
				}
			};
		}
	}
}
