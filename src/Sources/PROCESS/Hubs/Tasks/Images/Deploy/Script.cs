/*
 * Deploys an image version to a contour on behalf of a task, as a chain of stages in which each
 * stage returns the next one. Start leads to loading the issue, then the contour, then the
 * contour's project, and each is stored in Context for later stages. ServiceUpdate then runs a
 * sub-process that updates the contour's service and keeps its OperationId. HistoryAdd writes a
 * deploy entry into the task history before Success. Any rejected check sets Error and routes to
 * Failed.
 */
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.IssueHistory;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using SAL.Abstractions;
using CRUD.Models.IssueLink;
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
  [Process(ProcessId = "Hub.Tasks.Images.Deploy")]
  public class HubTasksImagesDeploy : BaseTypedProcess<HubTasksImagesDeployInitObject,HubTasksImagesDeployContext,HubTasksImagesDeployProcessResult>, IProcessScript
  {
    public HubTasksImagesDeploy(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session)
    {
    }

		public override string Layer => "platform";

    public StartDefinition Start()
    {
      var stage = new StartDefinition(name: "Start");
      stage.GetNextStage = () => { return IssueGet; };
      return stage;
    }

    public EndDefinition Failed()
    {
      var stage = new EndDefinition(name: "Failed");
      // Failed reports the Error most recently assigned, so each failing branch sets Error before
      // returning Failed.
      stage.GetData = (data) => FailedResult(Error);
      return stage;
    }

    public EndDefinition Success()
    {
      var stage = new EndDefinition(name: "Success");
      // Contour is the project name and the contour name joined by a slash, e.g. project "shop"
      // and contour "dev" give "shop/dev". Project is set in ProjectGet, which every path to
      // Success passes through.
      stage.GetData = (data) => SuccessResult(new HubTasksImagesDeployProcessResult()
      {
        OperationId = Context.OperationId,
        Contour = $"{Context.Project!.Name}/{Context.Contour.Name}"
      });
      return stage;
    }

public CRUDGet<IssueEntity> IssueGet()
    {
      var stage = new CRUDGet<IssueEntity>(name: $"Получаем задачу");
      stage.GetData = (data) => new CRUDGetRequest() { Id = InitObject.IssueId };
      stage.GetNextStage = (result) =>
       {
        Context.Issue = result.Model;
			  return ContourGet;
       };
      stage.GetNextErrorStage = () =>
			{
				// Only a missing entity is turned into a task-specific TaskNotFound error and sent
				// to Failed. For any other error code this returns null instead of a stage.
				if (Error.Code == "EntityNotFound")
        {
          Error = SALError.Create("TaskNotFound", $"Задачи #{InitObject.IssueId} нет");
          return Failed;
        }
        return null;
      };
      return stage;
    }

    public CRUDGet<ContourEntity> ContourGet()
    {
      var stage = new CRUDGet<ContourEntity>(name: $"Получаем контур");
      stage.GetData = (data) => new CRUDGetRequest() { Id = InitObject.ContourId };
      stage.GetNextStage = (result) =>
       {
        Context.Contour = result.Model;
			  return ProjectGet;
       };
      stage.GetNextErrorStage = () =>
			{
				// Same translation as for the issue, producing ContourNotFound.
				if (Error.Code == "EntityNotFound")
        {
          Error = SALError.Create("ContourNotFound", $"Контура #{InitObject.ContourId} нет");
          return Failed;
        }
        return null;
      };
      return stage;
    }

    public CRUDGet<ProjectEntity> ProjectGet()
    {
      var stage = new CRUDGet<ProjectEntity>(name: $"Получаем проект контура");
      // The project id comes from the contour loaded in the previous stage, so ContourGet must
      // come before this stage.
      stage.GetData = (data) => new CRUDGetRequest() { Id = Context.Contour.ProjectId };
      stage.GetNextStage = (result) =>
       {
        Context.Project = result.Model;
        // Both checks run after the project is loaded so the error message can name the contour as
        // project/contour. Only a contour whose Mode is exactly "dynamic" accepts a direct deploy,
        // and any other mode fails with ContourSealed.
        if (Context.Contour.Mode != "dynamic")
        {
          Error = SALError.Create("ContourSealed", $"Контур {Context.Project.Name}/{Context.Contour.Name} — {Context.Contour.Mode}: образы на него ставит только релиз");
          return Failed;
        }
        // An issue whose status is "open" fails with TaskNotStarted, and any other status passes.
        // The issue was loaded in IssueGet, the first data stage.
        if (Context.Issue!.Status == "open")
        {
          Error = SALError.Create("TaskNotStarted", $"#{Context.Issue.Id} ещё не в работе — выкатывать нечего");
          return Failed;
        }
			  return ServiceUpdate;
       };
      return stage;
    }

public SubDefinition<HubCommonContoursServiceUpdateInitObject,HubCommonContoursServiceUpdateProcessResult> ServiceUpdate()
    {
      var stage = new SubDefinition<HubCommonContoursServiceUpdateInitObject,HubCommonContoursServiceUpdateProcessResult>(name: $"Обновляем сервис контура");
      // The task's Image is passed as the Service of the contour update, together with the
      // requested Version.
      stage.GetData = (data) => new HubCommonContoursServiceUpdateInitObject()
  {
        ContourId = InitObject.ContourId,
        Service = InitObject.Image,
        Version = InitObject.Version
  };
      stage.GetNextStage = (result) =>
       {
        // OperationId is kept for both the history comment and the final result.
        Context.OperationId = result.OperationId;
			  return HistoryAdd;
       };
      return stage;
    }

    public SubDefinition<HubTasksHistoryAddInitObject,HubTasksHistoryAddProcessResult> HistoryAdd()
    {
      var stage = new SubDefinition<HubTasksHistoryAddInitObject,HubTasksHistoryAddProcessResult>(name: $"Журнал задачи");
      stage.GetData = (data) =>
       {
         var ret = new HubTasksHistoryAddInitObject();
         ret.IssueId = InitObject.IssueId;
         ret.Kind = "image";
         ret.Entries = new IssueHistoryEntity[]
         { new IssueHistoryEntity() { Field = "Deploy", NewValue = $"{InitObject.Image}:{InitObject.Version} → {Context.Project!.Name}/{Context.Contour.Name}" } };
         // Ties the history record to the operation returned by ServiceUpdate, which must
         // therefore have run first.
         ret.Comment = $"операция сервера #{Context.OperationId}";
         return ret;
      };
      stage.GetNextStage = (result) =>
       {
			  return Success;
       };
      return stage;
    }
  }

  /// <summary>
  /// Input for linking two tasks, identified by FromId and ToId, with the link kind given as a
  /// string.
  /// </summary>
  public class HubTasksLinksAddInitObject
  {
    public long FromId { get; set; }
    public long ToId { get; set; }
    public string Kind { get; set; }
  }

  /// <summary>
  /// Holds both loaded tasks, the link sets PairLinks and GraphLinks, and the resulting Link.
  /// </summary>
  public class HubTasksLinksAddContext
  {
    public IssueEntity From{get;set;}
    public IssueEntity To{get;set;}
    public IssueLinkEntity[] PairLinks{get;set;}
    public IssueLinkEntity[] GraphLinks{get;set;}
    public IssueLinkEntity Link{get;set;}
  }

  public class HubTasksLinksAddProcessResult
  {
    public IssueLinkEntity Link{get;set;}
	}

  /// <summary>
  /// Error codes for the link operation. Each constant's value equals its name, and its Description
  /// attribute carries the message text.
  /// </summary>
  public class HubTasksLinksAddErrors
  {
    [Description("Задачи нет — удалена или ссылка устарела")]
    public const string TaskNotFound = "TaskNotFound";
    [Description("Вид связи неизвестен: допустимо part_of, depends_on, relates")]
    public const string LinkKindUnknown = "LinkKindUnknown";
    [Description("Задача не может быть связана сама с собой")]
    public const string LinkToSelf = "LinkToSelf";
    [Description("Задачи уже связаны: одна связь на пару в любую сторону")]
    public const string LinkExists = "LinkExists";
    [Description("Частью можно сделать только задачу своего проекта")]
    public const string LinkProjectMismatch = "LinkProjectMismatch";
    [Description("Частью другой задачи становится только открытая задача")]
    public const string LinkPartStarted = "LinkPartStarted";
    [Description("У задачи один родитель")]
    public const string LinkAlreadyPart = "LinkAlreadyPart";
    [Description("Связь замкнёт кольцо part_of/depends_on")]
    public const string LinkCycle = "LinkCycle";
	}
}
