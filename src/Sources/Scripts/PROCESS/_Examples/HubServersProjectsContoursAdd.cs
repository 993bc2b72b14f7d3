/*
 * Creates a contour for a server and project pair by handing all the work to a sub-process. Start
 * goes straight to CommonCall, which copies the seven input fields into the sub-process init
 * object. On success, the returned contour id is stored in Context and returned by Success. Any
 * sub-process error goes to Failed with the Error it produced. The Errors class lists the codes
 * for this operation, each with a description.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using ELTATIX.Sources.PROCESS;
using QB = ELTATIX.Script.Helpers.QB;

/// <summary> Контекст: id созданного контура — для UI и навигации наружу </summary>
public class HubServersProjectsContoursAddContext {
	/// <summary>
	/// Written only when CommonCall succeeds and read by Success. It stays 0 when the sub-process
	/// fails.
	/// </summary>
	public long ContourId { get; set; }
}

/// <summary> Коды ошибок </summary>
public class HubServersProjectsContoursAddErrors {
	/// <summary>
	/// Each constant's value equals its own name, so the code string and the field name can be used
	/// interchangeably.
	/// </summary>
	[Description ("Сервера нет — удалён или ссылка устарела")]
	public const string ServerNotFound = "ServerNotFound";
	[Description ("Проекта нет — удалён или ссылка устарела")]
	public const string ProjectNotFound = "ProjectNotFound";
	[Description ("Для dynamic-контура обязательна ветка")]
	public const string BranchRequired = "BranchRequired";
	[Description ("Для sealed-контура обязательна версия")]
	public const string AppVersionRequired = "AppVersionRequired";
	/// <summary>
	/// The link in question is the server-project record that HubServersProjectsAdd creates in its
	/// LinkAdd stage.
	/// </summary>
	[Description ("Проект не развёрнут на сервере — сначала Hub.Servers.Projects.Add")]
	public const string ServerProjectMissing = "ServerProjectMissing";
	[Description ("Контур с таким именем у пары сервер-проект уже есть")]
	public const string ContourAlreadyExists = "ContourAlreadyExists";
}

[Process ("Hub.Servers.Projects.Contours.Add")]
public class HubServersProjectsContoursAdd: BaseTypedProcess<HubServersProjectsContoursAddInitObject, HubServersProjectsContoursAddContext, HubServersProjectsContoursAddProcessResult>, IProcessScript {

	public HubServersProjectsContoursAdd (JToken initObject, JObject session): base (initObject, session) {}

	public override string Layer => "platform";
	public StartDefinition Start () {
		var stage = new StartDefinition ("Start") {
			// GetData не нужен: Hub.Common.Contours.Add принимает поля как они есть
			GetNextStage = () => CommonCall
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
			GetData = stage => SuccessResult (new HubServersProjectsContoursAddProcessResult () {
				ContourId = Context.ContourId
			})
		};
		return stage;
	}

	/// <summary>
	/// This process checks none of the inputs itself and passes all seven fields through unchanged.
	/// The mode-dependent branch and version rules listed in the Errors class are therefore not
	/// checked in this file.
	/// </summary>
	public SubDefinition<HubCommonContoursAddInitObject, HubCommonContoursAddProcessResult> CommonCall () {
		var stage = new SubDefinition<HubCommonContoursAddInitObject, HubCommonContoursAddProcessResult> ("Заводим контур") {
			GetData = (stage) => new HubCommonContoursAddInitObject {
				ServerId = InitObject.ServerId,
				ProjectId = InitObject.ProjectId,
				Name = InitObject.Name,
				Domain = InitObject.Domain,
				Mode = InitObject.Mode,
				Branch = InitObject.Branch,
				AppVersion = InitObject.AppVersion
			},
			GetNextStage = result => {
				// Carries the sub-process result over to the Success stage, which returns it as
				// this process's ContourId.
				Context.ContourId = result.ContourId;
				return Success;
			},
		};
		// Без тихого заворота: любая ошибка подпроцесса — наверх, как есть
		stage.GetNextErrorStage = () => Failed;
		return stage;
	}
}
