/*
 * Sets or clears branch protection for one project. It reads the project, stores the
 * ProtectBranches flag on it, and queries the project's running dynamic contours. It then asks the
 * server agent of each contour, one at a time, to apply a protection command that lists the
 * branches. Stages are chained through GetNextStage delegates, and Context carries the project,
 * the branch list, the remaining queue, the current contour and its server from one stage to the
 * next. Each agent response is added to Applied, which the Success stage returns together with the
 * branches. When protection is disabled the branch list is empty, so every contour gets the same
 * command with no branches.
 */
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System.ComponentModel;
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Input to the process: which project to change, and whether protection is turned on or off.
    /// </summary>
    public class HubProjectsProtectBranchesInitObject
    {
        public long ProjectId { get; set; }
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// State shared across stages: ProjectGet fills Project, Branches and Applied, ContoursGet
    /// fills Queue, and ContourNext and ServerGet set Current and Server on each pass of the loop.
    /// </summary>
    public class HubProjectsProtectBranchesContext
    {
        public ProjectEntity Project { get; set; }
        public string[] Branches { get; set; }
        /// <summary>
        /// Contours still to process, each an object with Id, Name and ServerId, consumed from the
        /// front by ContourNext.
        /// </summary>
        public JArray Queue { get; set; }
        /// <summary>
        /// The contour being handled now; it is null once the queue is empty.
        /// </summary>
        public JObject Current { get; set; }
        public ContourEntity Contour { get; set; }
        public ServerEntity Server { get; set; }
        public JArray Applied { get; set; }
    }

    public class HubProjectsProtectBranchesProcessResult
    {
        public long ProjectId { get; set; }
        public bool Enabled { get; set; }
        public string[] Branches { get; set; }
        public JArray Contours { get; set; }
    }

    public class HubProjectsProtectBranchesErrors
    {
        [Description("Проекта нет — удалён или ссылка устарела")]
        public const string ProjectNotFound = "ProjectNotFound";
    }

    [Process("Hub.Projects.ProtectBranches")]
    public class HubProjectsProtectBranches : BaseTypedProcess<HubProjectsProtectBranchesInitObject, HubProjectsProtectBranchesContext, HubProjectsProtectBranchesProcessResult>, IProcessScript
    {
        public HubProjectsProtectBranches(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer => "platform";

        #region Tree

        /// <summary>Старт</summary>
        public StartDefinition Start()
        {
            var definition = new StartDefinition("Start");
            definition.GetNextStage = () => () => ProjectGet();
            return definition;
        }

        /// <summary>Завершение с ошибкой</summary>
        public EndDefinition Failed()
        {
            var definition = new EndDefinition("Failed");
            // Reports this.Error, which holds ProjectNotFound when the project lookup failed.
            definition.GetData = (stage) => FailedResult(this.Error);
            return definition;
        }

        /// <summary>Успешное выполнение</summary>
        public EndDefinition Success()
        {
            var definition = new EndDefinition("Success");
            // Contours carries the collected agent responses; if the project has no running
            // dynamic contours this is the empty array created in ProjectGet.
            definition.GetData = (stage) => SuccessResult(new HubProjectsProtectBranchesProcessResult()
            {
                ProjectId = this.InitObject.ProjectId,
                Enabled = this.InitObject.Enabled,
                Branches = this.Context.Branches,
                Contours = this.Context.Applied
            });
            return definition;
        }

        /// <summary>Получаем проект</summary>
        public CRUDGet<ProjectEntity> ProjectGet()
        {
            var definition = new CRUDGet<ProjectEntity>("Получаем проект");
            definition.GetData = (stage) => new CRUDGetRequest { Id = this.InitObject.ProjectId };
            definition.GetNextStage = (result) =>
            {
                this.Context.Project = result.Model;
                // список веток для добавления/удаления из них правил (конфигурация, не из данных)
                this.Context.Branches = this.InitObject.Enabled ? new[] { "master", "dev" } : new string[0];
                // Applied must exist before the first ContourProtection stage appends to it.
                this.Context.Applied = new JArray();
                return () => ProjectUpdate();
            };
            definition.GetNextErrorStage = () =>
            {
                // Only EntityNotFound is turned into ProjectNotFound and sent to Failed; for any
                // other error this handler returns null instead of a stage.
                if (this.Error.Code == "EntityNotFound")
                {
                    this.Error = SALError.Create(HubProjectsProtectBranchesErrors.ProjectNotFound, $"Проекта #{this.InitObject.ProjectId} нет");
                    return Failed;
                }
                return null;
            };
            return definition;
        }

        /// <summary>Флаг защиты в реестре</summary>
        public CRUDUpdate<ProjectEntity> ProjectUpdate()
        {
            var definition = new CRUDUpdate<ProjectEntity>("Флаг защиты в реестре");
            // The patch sets only ProtectBranches, and it is written before any contour is
            // contacted.
            definition.GetData = (stage) => CRUDPatch.Of<ProjectEntity>(this.InitObject.ProjectId)
                .Set(x => x.ProtectBranches, this.InitObject.Enabled);
            definition.GetNextStage = (result) => () => ContoursGet();
            return definition;
        }

        /// <summary>Живые dynamic-контуры проекта</summary>
        public CRUDQuery<ContourEntity> ContoursGet()
        {
            var definition = new CRUDQuery<ContourEntity>("Живые dynamic-контуры проекта");
            definition.GetData = (stage) =>
            {
                var request = new CRUDQueryRequest();
                // A contour is selected only if all three conditions hold: it belongs to this
                // project, its mode is "dynamic" and its status is "running".
                request.Filter = QB.Filter("And",
                    QB.Condition("long", "ProjectId", "Equal", this.InitObject.ProjectId),
                    QB.Condition("string", "Mode", "Equal", "dynamic"),
                    QB.Condition("string", "Status", "Equal", "running"));
                return request;
            };
            definition.GetNextStage = (result) =>
            {
                // Only Id, Name and ServerId are kept. For example, three matching contours give a
                // queue of three, so ServerGet and ContourProtection each run three times before
                // Success.
                this.Context.Queue = new JArray(result.Models.Select(c => JObject.FromObject(new { c.Id, c.Name, c.ServerId })));
                return () => ContourNext();
            };
            return definition;
        }

        /// <summary>Следующий контур</summary>
        public TransformDefinition ContourNext()
        {
            var definition = new TransformDefinition("Следующий контур");
            definition.GetNextStage = () =>
            {
                // Takes the head of the queue and then removes it. On an empty queue First is
                // null, so Current becomes null, the ?. skips the removal and control goes to
                // Success.
                this.Context.Current = (JObject)this.Context.Queue.First;
                this.Context.Queue.First?.Remove();
                if (this.Context.Current != null)
                    return () => ServerGet();
                return () => Success();
            };
            return definition;
        }

        /// <summary>Сервер контура</summary>
        public CRUDGet<ServerEntity> ServerGet()
        {
            var definition = new CRUDGet<ServerEntity>("Сервер контура");
            // The server is looked up by the ServerId stored in the queued contour object.
            definition.GetData = (stage) => new CRUDGetRequest { Id = (long)this.Context.Current["ServerId"] };
            definition.GetNextStage = (result) =>
            {
                this.Context.Server = result.Model;
                return () => ContourProtection();
            };
            return definition;
        }

        /// <summary>Защита веток в контуре</summary>
        public CommandDefinition ContourProtection()
        {
            var definition = new CommandDefinition("Защита веток в контуре", "Server.Contour.Execute");
            definition.GetData = (stage) =>
            {
                // The command is routed to the server agent whose handler name equals the
                // contour's server Name.
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = this.Context.Server.Name;
                return new
                {
                    ContourName = this.Context.Project.Name + "-" + (string)this.Context.Current["Name"],
                    Event = "Dynamic.Contour.Protection",
                    Data = new { Branches = this.Context.Branches },
                    ScriptTimeout = "00:00:45"
                };
            };
            definition.GetNextStage = () =>
            {
                // Records the agent's Response.Branch and Response.Protected under the contour's
                // short name, without the project prefix. Returning to ContourNext closes the loop
                // over the queue.
                this.Context.Applied.Add(JObject.FromObject(new { ContourName = (string)this.Context.Current["Name"], Branch = (string)this.Result["Response"]["Branch"], Protected = (bool)this.Result["Response"]["Protected"] }));
                return () => ContourNext();
            };
            return definition;
        }

        #endregion
    }
}
