/*
 * Links a project to a server by creating a server-project record, after confirming that both
 * exist and that no link between them is there yet. Control runs Start, ServerCheck, ProjectCheck,
 * LinkGet, LinkAdd, then Success, with each stage naming the next stage method through
 * GetNextStage. The Error property is shared: the check stages overwrite it with a more specific
 * code before routing to Failed, which reports whatever Error holds. LinkAdd writes
 * Context.ServerProjectId and Success reads it back as the result.
 */
using CRUD.Core.Contract;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.ServerProject;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using ELTATIX.Sources.PROCESS;
using QB = ELTATIX.Script.Helpers.QB;

/// <summary> Развернуть проект на сервере — создать связь server-project </summary>
[Process ("Hub.Servers.Projects.Add")]
public class HubServersProjectsAdd: BaseTypedProcess<HubServersProjectsAddInitObject, HubServersProjectsAddContext, HubServersProjectsAddProcessResult>, IProcessScript {

	public HubServersProjectsAdd (JToken initObject, JObject session): base (initObject, session) {}

	public override string Layer => "platform";
	public StartDefinition Start () {
		var stage = new StartDefinition ("Start") {
			GetNextStage = () => ServerCheck
		};
		return stage;
	}

	public EndDefinition Failed () {
		var stage = new EndDefinition ("Failed") {
			GetData = (stage) => FailedResult (Error)
		};
		return stage;
	}

	public EndDefinition Success () {
		var stage = new EndDefinition ("Success") {
			GetData = stage => SuccessResult (new HubServersProjectsAddProcessResult () {
				ServerProjectId = Context.ServerProjectId
			})
		};
		return stage;
	}

	public CRUDGet<ServerEntity> ServerCheck () {
		var stage = new CRUDGet<ServerEntity> ("Проверяем сервер") {
			GetData = (stage) => new CRUDGetRequest {
				Id = InitObject.ServerId
			},
			GetNextStage = result => ProjectCheck,
			GetNextErrorStage = () => {
				// Only the not-found code is replaced by ServerNotFound. For any other error the
				// handler returns null and names no next stage, so the original Error stays
				// unchanged.
				if (Error.Code == "EntityNotFound") {
					Error = SAL.Abstractions.SALError.Create ("ServerNotFound", $"Сервера #{InitObject.ServerId} нет");
					return Failed;
				}
				return null;
			},
		};
		return stage;
	}

	public CRUDGet<ProjectEntity> ProjectCheck () {
		var stage = new CRUDGet<ProjectEntity> ("Проверяем проект") {
			GetData = (stage) => new CRUDGetRequest {
				Id = InitObject.ProjectId
			},
			GetNextStage = result => LinkGet,
			GetNextErrorStage = () => {
				// Same rule as the server check: only a missing project becomes ProjectNotFound,
				// and every other error returns null with its code kept.
				if (Error.Code == "EntityNotFound") {
					Error = SAL.Abstractions.SALError.Create ("ProjectNotFound", $"Проекта #{InitObject.ProjectId} нет");
					return Failed;
				}
				return null;
			},
		};
		return stage;
	}

	public CRUDQuerySingle<ServerProjectEntity> LinkGet () {
		var stage = new CRUDQuerySingle<ServerProjectEntity> ("Получаем существующую связь") {
			GetData = (stage) => new CRUDQuerySingleRequest {
				Filter = QB.Filter ("And", QB.Condition ("long", "ServerId", "Equal", InitObject.ServerId), QB.Condition ("long", "ProjectId", "Equal", InitObject.ProjectId)),
				Default = true
			},
			GetNextStage = result => {
				// The next-stage code treats a null Model as "no link yet". A repeated call for
				// the same pair therefore stops here with LinkAlreadyExists instead of adding a
				// second record.
				if (result.Model != null) {
					Error = SAL.Abstractions.SALError.Create ("LinkAlreadyExists", "Проект уже развёрнут на сервере");
					return Failed;
				}
				return LinkAdd;
			},
		};
		return stage;
	}

	public CRUDAdd<ServerProjectEntity> LinkAdd () {
		var stage = new CRUDAdd<ServerProjectEntity> ("Добавляем связь") {
			GetData = (stage) => new ServerProjectEntity () {
				ServerId = InitObject.ServerId,
				ProjectId = InitObject.ProjectId,
			},
			GetNextStage = result => {
				// Success returns this value. If this assignment is removed, the result carries
				// the default 0 instead of the new record's id.
				Context.ServerProjectId = result.Model.Id;
				return Success;
			}
		};
		return stage;
	}
}
