/*
 * Moves an open task into work by giving it a branch and a contour, as a chain of stages that each
 * name the next one. Every stage reads and writes the shared Context, and later stages rely on
 * fields set by earlier ones. A task that is part of another task does not create its own branch
 * or contour. Instead it copies the parent's branch and contour, then only patches itself and
 * writes history. Any other task needs an existing contour or a clone. It creates branches in
 * every project layer that has a repository, then either switches the existing contour or clones a
 * new one, marks the issue in_progress and logs history.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using CRUD.Core.Contract;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using CRUD.Models.Issue;
using IssueEntity = CRUD.Models.Issue.IssueEntity;
using CRUD.Models.IssueLink;
using IssueLinkEntity = CRUD.Models.IssueLink.IssueLinkEntity;
using CRUD.Models.IssueHistory;
using CRUD.Models.Project;
using ProjectEntity = CRUD.Models.Project.ProjectEntity;
using CRUD.Models.Contour;
using ContourEntity = CRUD.Models.Contour.ContourEntity;
using CRUD.Models.Server;
using ServerEntity = CRUD.Models.Server.ServerEntity;
using CRUD.Models.ProjectLayer;
using ProjectLayerEntity = CRUD.Models.ProjectLayer.ProjectLayerEntity;
using CRUD.Models.Layer;
using LayerEntity = CRUD.Models.Layer.LayerEntity;

// Начало работы над задачей: задача получает ветку и контур.
//
// Два варианта:
// - по существующему контуру: init.ContourId — контур переключается на ветку задачи
//   (System.Contour.Sync);
// - с клоном: init.Clone — контур задачи клонируется отдельным процессом.
//
// Общая часть: ветка заводится во всех слоях проекта с репозиторием;
// issue уходит в in_progress, запись получает контур.
// Задача-часть работает в ветке и на контуре родителя.
namespace ELTATIX.Sources.PROCESS
{
	[ELTATIX.Common.Definitions.Process.ProcessAttribute("Hub.Tasks.Start")]
	public class HubTasksStart : BaseTypedProcess<HubTasksStartInitObject, HubTasksStartContext, HubTasksStartProcessResult>, ELTATIX.Common.Definitions.Process.IProcessScript
	{
		override public string Layer => "platform";
		
		public HubTasksStart(JToken initObject, JObject session) : base(initObject, session) { }
		
		// Запуск процесса
		public StartDefinition Start()
		{
			// Entry point: the only step is to load the issue named in the input.
			StartDefinition stage = new StartDefinition("Start");
			
			stage.GetNextStage = () =>	
			{
				return IssueGet;
			};
			
			return stage;
		}
		
		public EndDefinition Failed()
		{
			EndDefinition stage = new EndDefinition("Failed");
			
			stage.GetData = (stage) =>
			{
				// Each failing stage assigns Error before returning Failed, so the result carries
				// the first error that stopped the chain.
				return FailedResult(Error);
			};
			
			return stage;
		}
		
		public EndDefinition Success()
		{
			EndDefinition stage = new EndDefinition("Success");
			
			stage.GetData = (stage) =>
			{
				// Status is the literal in_progress, not reread from storage. AdminPasswordBlob is
				// set only on the clone path, so on the other paths it keeps its default.
				return SuccessResult(new HubTasksStartProcessResult
				{
					IssueId = InitObject.IssueId,
					Branch = Context.Branch,
					ContourId = Context.ContourId,
					ContourOwned = Context.ContourOwned,
					AdminPasswordBlob = Context.AdminPasswordBlob,
					Status = "in_progress"
				});
			};
			
			return stage;
		}
		
		public CRUDGet<IssueEntity> IssueGet()
		{
			CRUDGet<IssueEntity> stage = new CRUDGet<IssueEntity>("Получаем задачу");
			
			stage.GetData = (stage) =>
			{
				return new CRUDGetRequest { Id = InitObject.IssueId };
			};
			
			stage.GetNextStage = (result) =>
			{
				Context.Issue = result.Model;
				
				return StatusCheck;
			};
			
			stage.GetNextErrorStage = () =>
			{
				// Only a missing issue is mapped to TaskNotFound; for any other error code this
				// handler returns null and sets no Failed stage.
				if (Error.Code == "EntityNotFound")
				{
					Error = SALError.Create("TaskNotFound", $"Задачи #{InitObject.IssueId} нет");
					
					return Failed;
				}
				
				return null;
			};
			
			return stage;
		}
		
		public TransformDefinition StatusCheck()
		{
			TransformDefinition stage = new TransformDefinition("Проверяем, можно ли начать");
			
			stage.GetNextStage = () =>
			{
				// Any status other than exactly open stops here, including a task already
				// in_progress, so a second start is rejected instead of creating branches again.
				if (Context.Issue.Status != "open")
				{
					Error = SALError.Create("TaskNotStartable",
						$"Задача #{Context.Issue.Id} в статусе {Context.Issue.Status}: начать можно только open");
					
					return Failed;
				}
				
				return ParentLinkGet;
			};
			
			return stage;
		}
		
		// Есть ли у задачи родитель: связь part_of, данная этой задачей
		public CRUDQuerySingle<IssueLinkEntity> ParentLinkGet()
		{
			CRUDQuerySingle<IssueLinkEntity> stage = new CRUDQuerySingle<IssueLinkEntity>("Часть ли это другой задачи");
			
			// Default = true goes with the null check in the next stage: a task with no part_of
			// link yields a null Model there and takes the ordinary path.
			stage.GetData = stage => new CRUDQuerySingleRequest
			{
				Filter = QB.Filter("And",
					QB.Condition("long", "FromId", "Equal", InitObject.IssueId),
					QB.Condition("string", "Kind", "Equal", "part_of")),
				
				Default = true
			};
			
			stage.GetNextStage = (result) =>
			{
				Context.ParentLink = result.Model;
				
				// это часть: ветка и контур — у родителя, своих не заводит
				if (Context.ParentLink != null)
					return ParentGet;
				
				return ContourParamsCheck;
			};
			
			return stage;
		}
		
		public CRUDGet<IssueEntity> ParentGet()
		{
			CRUDGet<IssueEntity> stage = new CRUDGet<IssueEntity>("Получаем задачу-родителя");
			
			// The link was matched by FromId equal to this task, so ToId is the parent.
			stage.GetData = stage => new CRUDGetRequest { Id = Context.ParentLink.ToId };
			
			stage.GetNextStage = (result) =>
			{
				Context.Parent = result.Model;
				
				return PartCheck;
			};
			
			return stage;
		}
		
		public TransformDefinition PartCheck()
		{
			TransformDefinition stage = new TransformDefinition("Часть работает в ветке родителя");
			
			stage.GetNextStage = () =>
			{
				// часть работает в ветке и на контуре родителя: родитель должен быть в работе
				if (Context.Parent.Status != "in_progress" && Context.Parent.Status != "code_review")
				{
					Error = SALError.Create("ParentNotStarted",
						$"#{Context.Issue.Id} — часть #{Context.Parent.Id}, а родитель в статусе {Context.Parent.Status}: работа части идёт в ветке родителя — сначала «Работать» у #{Context.Parent.Id}");
					
					return Failed;
				}
				
				Context.Branch   = Context.Parent.Branch;
				// ContourId is nullable, and .Value throws if a started parent has no contour.
				Context.ContourId = Context.Parent.ContourId.Value;
				// The part never owns the contour, because it belongs to the parent.
				Context.ContourOwned = false;
				
				return PartStarted;
			};
			
			return stage;
		}
		
		// только статус/ветка/контур части; история и контур родителя не трогаются
		public CRUDUpdate<IssueEntity> PartStarted()
		{
			CRUDUpdate<IssueEntity> stage = new CRUDUpdate<IssueEntity>("Часть в работе");
			
			// The patch changes only the part's own status, branch, contour and ownership flag;
			// nothing on the parent is written.
			stage.GetData = stage => CRUDPatch.Of<IssueEntity>(Context.Issue.Id)
				.Set(x => x.Status, "in_progress")
				.Set(x => x.Branch, Context.Branch)
				.Set(x => x.ContourId, Context.ContourId)
				.Set(x => x.ContourOwned, false);

			stage.GetNextStage = (result) =>
			{
				return PartHistoryAdd;
			};

			return stage;
		}

		public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> PartHistoryAdd()
		{
			SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> stage =
				new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Пишем журнал части");

			// The Branch entry's old value is the part's own branch as loaded by IssueGet, and its
			// new value is the parent's branch.
			stage.GetData = stage => new HubTasksHistoryAddInitObject
			{
				IssueId = Context.Issue.Id,
				Kind = "state",
				Entries = new[]
				{
					new IssueHistoryEntity { Field = "Status",
						OldValue = "open", NewValue = "in_progress" },
					new IssueHistoryEntity { Field = "Branch",
						OldValue = Context.Issue.Branch, NewValue = Context.Branch }
				},
				Comment = $"Часть #{Context.Parent.Id}: работа в её ветке и на её контуре"
			};

			stage.GetNextStage = (result) => Success;

			return stage;
		}

		// Параметры контура: нужен конкретный контур — существующий или явно клонируемый.
		public TransformDefinition ContourParamsCheck()
		{
			TransformDefinition stage = new TransformDefinition("Проверяем выбор контура");

			stage.GetNextStage = () =>
			{
				// At least one choice is required. If both ContourId and Clone are given, the
				// later branches in ProjectGet, BranchesCreate and HistoryAdd all take the
				// existing-contour path. Even so, the AdminPubKey check below still applies
				// because Clone is not null.
				if (!InitObject.ContourId.HasValue && InitObject.Clone == null)
				{
					Error = SALError.Create("TaskContourRequired",
						"Укажите контур задачи: существующий (ContourId) или клон (Clone {SourceContourId, Data})");

					return Failed;
				}

				if (InitObject.Clone != null && string.IsNullOrEmpty(InitObject.AdminPubKey))
				{
					Error = SALError.Create("AdminPubKeyRequired",
						"Для клона нужен публичный ключ пароля администратора (как у рождения)");

					return Failed;
				}

				return ProjectGet;
			};

			return stage;
		}

		public CRUDGet<ProjectEntity> ProjectGet()
		{
			CRUDGet<ProjectEntity> stage = new CRUDGet<ProjectEntity>("Получаем проект");
			
			stage.GetData = stage => new CRUDGetRequest { Id = Context.Issue.ProjectId };
			
			stage.GetNextStage = (result) =>
			{
				Context.Project = result.Model;
				
				// задан существующий контур
				if (InitObject.ContourId.HasValue)
					return ContourGet;
				
				return ProjectLayersGet;
			};
			
			return stage;
		}
		
		// Существующий контур: задача встаёт на него, только если он её проекта
		// и подходит по режиму и состоянию.
		public CRUDGet<ContourEntity> ContourGet()
		{
			CRUDGet<ContourEntity> stage = new CRUDGet<ContourEntity>("Получаем существующий контур");
			
			stage.GetData = stage => new CRUDGetRequest { Id = InitObject.ContourId };
			
			stage.GetNextStage = result =>
			{
				Context.Contour = result.Model;
				
				return ContourCheck;
			};
			
			stage.GetNextErrorStage = () =>
			{
				// As with the issue, only a missing record becomes ContourNotFound, and other
				// error codes return null.
				if (Error.Code == "EntityNotFound")
				{
					Error = SALError.Create("ContourNotFound", $"Контура #{InitObject.ContourId} нет");
					
					return Failed;
				}
				
				return null;
			};
			
			return stage;
		}
		
		public TransformDefinition ContourCheck()
		{
			TransformDefinition stage = new TransformDefinition("Проверяем контур");
			
			stage.GetNextStage = () =>
			{
				// The checks run in this order and the first failing one sets Error. A contour
				// from another project is rejected before its mode or status is looked at.
				if (Context.Contour.ProjectId != Context.Issue.ProjectId)
				{
					Error = SALError.Create("ContourProjectMismatch",
						$"Контур {Context.Contour.Name} принадлежит другому проекту");
					
					return Failed;
				}
				
				// задача живёт только на dynamic
				if (Context.Contour.Mode != "dynamic")
				{
					Error = SALError.Create("ContourNotDynamic",
						$"Контур {Context.Contour.Name} — {Context.Contour.Mode}: задача работает только на dynamic-контуре");
					
					return Failed;
				}
				
				if (Context.Contour.Status != "running")
				{
					Error = SALError.Create("ContourNotRunning",
						$"Контур {Context.Contour.Name} в статусе {Context.Contour.Status}");
					
					return Failed;
				}
				
				// контур защищённой ветки живёт на ней, ветка на нём не переключается
				if (Context.Project.ProtectBranches && (Context.Contour.Branch == "dev" || Context.Contour.Branch == "master"))
				{
					Error = SALError.Create("ProtectedBranch",
						$"Контур {Context.Contour.Name} живёт на защищённой ветке {Context.Contour.Branch} — переключать его на ветку задачи нельзя, клонируйте");
					
					return Failed;
				}
				
				// An existing contour stays unowned by the task; only ContourClone sets
				// ContourOwned to true.
				Context.ContourId = Context.Contour.Id;
				Context.ContourOwned = false;
				
				return ServerGet;
			};
			
			return stage;
		}
		
		public CRUDGet<ServerEntity> ServerGet()
		{
			CRUDGet<ServerEntity> stage = new CRUDGet<ServerEntity>("Получаем сервер");
			
			// The server record is needed later, because ContourLoadBranch addresses the agent by
			// the server's name.
			stage.GetData = stage => new CRUDGetRequest { Id = Context.Contour.ServerId };
			
			stage.GetNextStage = (result) =>
			{
				Context.Server = result.Model;
				
				return ProjectLayersGet;
			};
			
			return stage;
		}
		
		public CRUDQuery<ProjectLayerEntity> ProjectLayersGet()
		{
			CRUDQuery<ProjectLayerEntity> stage = new CRUDQuery<ProjectLayerEntity>("Получаем связи слоёв");
			
			stage.GetData = stage => new CRUDQueryRequest
			{
				Filter = QB.Filter("And", QB.Condition("long", "ProjectId", "Equal", Context.Issue.ProjectId))
			};

			stage.GetNextStage = result =>
			{
				// Only the layer ids are kept; LayersGet then narrows them to layers that have a
				// repository.
				Context.LayerIds = result.Models.Select(x => x.LayerId).ToArray();
				
				return LayersGet;
			};
			
			return stage;
		}
		
		public CRUDQuery<LayerEntity> LayersGet()
		{
			CRUDQuery<LayerEntity> stage = new CRUDQuery<LayerEntity>("Получаем слои проекта");
			
			stage.GetData = stage => new CRUDQueryRequest
			{
				// только слои с репозиторием
				Filter = QB.Filter("And", QB.Condition("long[]", "Id", "In", Context.LayerIds),
					QB.Condition("string", "Repo", "IsNotNull", null),
					QB.Condition("string", "Repo", "NotEqual", ""))
			};
			
			stage.GetNextStage = result =>
			{
				Context.Layers = result.Models;
				
				// в проекте обязан быть слой с репозиторием
				if (Context.Layers.Length == 0)
				{
					Error = SALError.Create("ProjectHasNoLayers",
						$"У проекта {Context.Project.Name} нет слоёв с репозиторием — ветку задачи создавать негде");
					
					return Failed;
				}
				
				return BranchesCreate;
			};
			
			return stage;
		}
		
		public SubDefinition<HubCommonTasksBranchesCreateInitObject, HubCommonTasksBranchesCreateProcessResult> BranchesCreate()
		{
			SubDefinition<HubCommonTasksBranchesCreateInitObject, HubCommonTasksBranchesCreateProcessResult> stage =
				new SubDefinition<HubCommonTasksBranchesCreateInitObject, HubCommonTasksBranchesCreateProcessResult>("Ветка задачи в слоях и коде");
			
			stage.GetData = stage => new HubCommonTasksBranchesCreateInitObject
			{
				IssueId = Context.Issue.Id,
				Layers = Context.Layers,
				Repositories = InitObject.Repositories ?? new string[0]
			};
			
			stage.GetNextStage = result =>
			{
				// Created is kept for the history comment, where HistoryAdd joins it with "; ".
				Context.Created = result.Created;
				// The branch name is taken from the issue record loaded by IssueGet.
				Context.Branch = Context.Issue.Branch;
				
				// существующий контур переключается на ветку задачи, клон создаётся
				if (InitObject.ContourId.HasValue)
					return ContourLoadBranch;
				
				return ContourClone;
			};
			
			// Any error from the branch sub-process ends the chain in Failed.
			stage.GetNextErrorStage = () => Failed;
			
			return stage;
		}
		
		// Существующий контур переключается на ветку задачи (System.Contour.Sync).
		public CommandDefinition ContourLoadBranch()
		{
			CommandDefinition stage = new CommandDefinition("Переключаем контур на ветку задачи", "Server.Contour.Execute");
			
			stage.GetData = stage =>
			{
				// The command is routed to an agent handler named after the contour's server.
				stage.CommandHandlerType = "Server.Agent";
				stage.CommandHandlerName = Context.Server.Name;
				
				return new
				{
					contour  = Context.Project.Name + "-" + Context.Contour.Name,
					command  = "System.Contour.Sync",
					args     = new
					{
						entry    = Context.Issue.Branch,
						discover = true
					},
					Timeout  = "00:09:30"
				};
			};

			stage.GetNextStage = () =>
			{
				// ветка с ошибками загрузки не поднимает задачу в in_progress
				int loadFailed = (int)Result["Response"]["Load"]["Failed"];
				if (loadFailed > 0)
					throw new InvalidOperationException($"Ветка задачи загружена с ошибками компиляции: {loadFailed} — смотреть состояния артефактов контура");

				return ContourBranchUpdate;
			};
			
			return stage;
		}
		
		public CRUDUpdate<ContourEntity> ContourBranchUpdate()
		{
			CRUDUpdate<ContourEntity> stage = new CRUDUpdate<ContourEntity>("Ветка контура в реестре");
			
			// The registry is updated only after the agent has switched the contour without load
			// failures, so a failed switch leaves the recorded branch unchanged.
			stage.GetData = stage => CRUDPatch.Of<ContourEntity>(Context.Contour.Id).Set(x => x.Branch, Context.Issue.Branch);
			
			stage.GetNextStage = (result) =>
			{
				return IssueStarted;
			};
			
			return stage;
		}
		
		public CRUDUpdate<IssueEntity> IssueStarted()
		{
			CRUDUpdate<IssueEntity> stage = new CRUDUpdate<IssueEntity>("Задача в работе");
			
			// Both contour paths end here. ContourOwned is false for an existing contour and true
			// for a clone, and Repositories are stored as a JSON array.
			stage.GetData = stage => CRUDPatch.Of<IssueEntity>(Context.Issue.Id)
				.Set(x => x.Status, "in_progress")
				.Set(x => x.ContourId, Context.ContourId)
				.Set(x => x.ContourOwned, Context.ContourOwned)
				.Set(x => x.Repositories, Newtonsoft.Json.Linq.JArray.FromObject(InitObject.Repositories ?? new string[0]));

			stage.GetNextStage = (result) =>
			{
				return HistoryAdd;
			};
			
			return stage;
		}
		
		public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryAdd()
		{
			SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> stage =
				new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Пишем журнал");
			
			stage.GetData = stage =>	
			{
				// The history label is the existing contour's name, or the clone's name with the
				// same default as ContourClone. For issue 42 with no Name given, that is the clone
				// t42.
				string contour = InitObject.ContourId.HasValue
					? Context.Contour.Name
					: "клон " + ((string)InitObject.Clone["Name"] ?? $"t{Context.Issue.Id}");

				return new HubTasksHistoryAddInitObject
				{
					IssueId = Context.Issue.Id,
					Kind = "state",
					Entries = new[]
					{
						new IssueHistoryEntity { Field = "Status",
							OldValue = "open", NewValue = "in_progress" },
						new IssueHistoryEntity { Field = "Branch",
							OldValue = null, NewValue = Context.Issue.Branch },
						new IssueHistoryEntity { Field = "Contour",
							OldValue = null, NewValue = contour }
					},
					Comment = "Ветки: " + string.Join("; ", Context.Created)
				};
			};
			
			stage.GetNextStage = (result) =>
			{
				return Success;
			};
			
			return stage;
		}
		
		// Контур задачи — клон существующего, сразу на ветке задачи.
		public SubDefinition<HubCommonContoursCloneInitObject, HubCommonContoursCloneProcessResult> ContourClone()
		{
			SubDefinition<HubCommonContoursCloneInitObject, HubCommonContoursCloneProcessResult> stage =
				new SubDefinition<HubCommonContoursCloneInitObject, HubCommonContoursCloneProcessResult>("Клонируем контур задачи");

			stage.GetData = stage =>
			{
				var clone = InitObject.Clone;

				return new HubCommonContoursCloneInitObject
				{
					SourceContourId = (long)clone["SourceContourId"],
					Name = (string)clone["Name"] ?? $"t{Context.Issue.Id}",
					Mode = "dynamic",
					Branch = Context.Issue.Branch,
					Data = (string)clone["Data"] ?? "snapshot",
					WithHub = ((bool?)clone["WithHub"]) ?? false,
					AdminPubKey = InitObject.AdminPubKey
				};
			};

			stage.GetNextStage = result =>
			{
				// The clone becomes the task's own contour, and its admin password blob is passed
				// to Success.
				Context.ContourId = result.ContourId;
				Context.ContourOwned = true;
				Context.AdminPasswordBlob = result.AdminPasswordBlob;

				// The clone is created on the task branch, so this path goes straight to
				// IssueStarted and skips the sync and the registry update.
				return IssueStarted;
			};

			stage.GetNextErrorStage = () => Failed;
			
			return stage;
		}
	}
}
