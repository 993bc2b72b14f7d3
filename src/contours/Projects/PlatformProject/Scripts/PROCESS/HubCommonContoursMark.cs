/*
 * Finds running dynamic contours, optionally keeps only those whose projects use one of the layers
 * named in the init object, and sends each remaining contour a pending-mark command through its
 * server's agent. Each stage names its successor through GetNextStage, so control runs from the
 * contour, project and server lookups, through the optional layer lookups, into PrepareData, and
 * then loops through MarkNext and MarkRun until the queue is empty. The stages share state only
 * through Context: the loaded entities, the queue, the current item, and the Marked and Failed
 * lists that Success returns. A command error for one contour is recorded and cleared, so the loop
 * goes on to the next contour instead of ending the run.
 */
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System.Linq;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Script.Helpers;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.Layer;
using CRUD.Models.ProjectLayer;
using ELTATIX.Common.Definitions;
using System;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Common.Contours.Mark")]
    public class HubCommonContoursMark : BaseTypedProcess<HubCommonContoursMarkInitObject, HubCommonContoursMarkContext, HubCommonContoursMarkProcessResult>, IProcessScript
    {
        public HubCommonContoursMark(JToken initObject, JObject session) : base(initObject, session) { }
        public override string Layer { get; } = "platform";
        public override JournalMode Journal { get; } = JournalMode.OnlyError;

        public StartDefinition Start()
        {
            StartDefinition startDefinition = new StartDefinition("Start");
            startDefinition.GetNextStage = () => ContoursGet;
            return startDefinition;
        }

        public EndDefinition Failed()
        {
            EndDefinition endDefinition = new EndDefinition("Failed");
            // Reports whatever Error holds when this end stage runs. MarkRun clears Error after
            // each per-contour failure, so those failures appear in Failed and not here.
            endDefinition.GetData = (EndData stage) => FailedResult(Error);
            return endDefinition;
        }

        public EndDefinition Success()
        {
            EndDefinition endDefinition = new EndDefinition("Success");
            // Success is reached either right after ContoursGet finds nothing or after MarkNext
            // drains the queue. It returns the names gathered in the Marked and Failed lists.
            endDefinition.GetData = (EndData stage) => SuccessResult(new HubCommonContoursMarkProcessResult
            {
                Marked = Context.Marked,
                Failed = Context.Failed
            });
            return endDefinition;
        }

        public CRUDDefinition ContoursGet()
        {
            // Both conditions must hold: Mode is dynamic and Status is running.
            CRUDDefinition cRUDDefinition = new CRUDDefinition("Работающие dynamic-контуры", "Contour", "QueryFilter");
            cRUDDefinition.GetData = (CRUDData stage) => new
            {
                Filter = QB.Filter(
                    "And",
                    QB.Condition("string", "Mode", "Equal", "dynamic"),
                    QB.Condition("string", "Status", "Equal", "running")
                )
            };
            cRUDDefinition.GetNextStage = () =>
            {
                Context.Contours = Result["Models"].ToObject<ContourEntity[]>();
                // An empty result ends the run at once, so later stages never build an In filter
                // from an empty id list.
                return Context.Contours.Length == 0 ? Success : ProjectsGet;
            };
            return cRUDDefinition;
        }

        public CRUDDefinition ProjectsGet()
        {
            CRUDDefinition cRUDDefinition = new CRUDDefinition("Проекты контуров", "Project", "QueryFilter");
            cRUDDefinition.GetData = (CRUDData stage) => new
            {
                Filter = QB.Filter(
                    "And",
                    QB.Condition("long[]", "Id", "In", Context.Contours.Select(c => c.ProjectId).Distinct().ToArray())
                )
            };
            cRUDDefinition.GetNextStage = () =>
            {
                Context.Projects = Result["Models"].ToObject<ProjectEntity[]>();
                return ServersGet;
            };
            return cRUDDefinition;
        }

        public CRUDDefinition ServersGet()
        {
            CRUDDefinition cRUDDefinition = new CRUDDefinition("Серверы контуров", "Server", "QueryFilter");
            cRUDDefinition.GetData = (CRUDData stage) => new
            {
                Filter = QB.Filter(
                    "And",
                    QB.Condition("long[]", "Id", "In", Context.Contours.Select(c => c.ServerId).Distinct().ToArray())
                )
            };
            cRUDDefinition.GetNextStage = () =>
            {
                Context.Servers = Result["Models"].ToObject<ServerEntity[]>();
                // A null or empty Layers list skips LayersGet and ProjectLayersGet, which leaves
                // LayerIds and ProjectLayers unset. PrepareData tests the same condition before it
                // reads them.
                return InitObject.Layers != null && InitObject.Layers.Length > 0 ? LayersGet : PrepareData;
            };
            return cRUDDefinition;
        }

        public CRUDDefinition LayersGet()
        {
            CRUDDefinition cRUDDefinition = new CRUDDefinition("Изменившиеся слои", "Layer", "QueryFilter");
            cRUDDefinition.GetData = (CRUDData stage) => new
            {
                Filter = QB.Filter(
                    "And",
                    QB.Condition("string[]", "Name", "In", InitObject.Layers)
                )
            };
            cRUDDefinition.GetNextStage = () =>
            {
                // Only the ids are kept. A requested name with no matching layer adds no id.
                Context.LayerIds = Result["Models"].ToObject<LayerEntity[]>().Select(x => x.Id).ToArray();
                return ProjectLayersGet;
            };
            return cRUDDefinition;
        }

        public CRUDDefinition ProjectLayersGet()
        {
            CRUDDefinition cRUDDefinition = new CRUDDefinition("Слои проектов контуров", "ProjectLayer", "QueryFilter");
            cRUDDefinition.GetData = (CRUDData stage) => new
            {
                Filter = QB.Filter(
                    "And",
                    QB.Condition("long[]", "ProjectId", "In", Context.Contours.Select(c => c.ProjectId).Distinct().ToArray())
                )
            };
            cRUDDefinition.GetNextStage = () =>
            {
                Context.ProjectLayers = Result["Models"].ToObject<ProjectLayerEntity[]>();
                return PrepareData;
            };
            return cRUDDefinition;
        }

        public TransformDefinition PrepareData()
        {
            TransformDefinition transformDefinition = new TransformDefinition("Подготовка данных");
            transformDefinition.GetNextStage = () =>
            {
                var contours = Context.Contours.AsEnumerable();
                if (InitObject.Layers != null && InitObject.Layers.Length > 0)
                {
                    // Keeps a contour if any link of its project points to a changed layer. With
                    // LayerIds [3] and links (project 5, layer 3) and (project 7, layer 4),
                    // contours of project 5 stay and contours of project 7 are dropped.
                    contours = contours
                        .Where(c => Context.ProjectLayers.Any(pl => pl.ProjectId == c.ProjectId && Context.LayerIds.Contains(pl.LayerId)));
                }

                // The query is deferred until FromObject enumerates it. First throws
                // InvalidOperationException when the contour's project or server was not loaded.
                // For project "Alpha" and contour "dev", Name becomes "Alpha/dev", the label used
                // in Marked and Failed, and Tag becomes "Alpha-dev", which MarkRun sends to the
                // agent.
                Context.Queue = JArray.FromObject(
                    contours.Select(c => new
                    {
                        Id = c.Id,
                        Branch = c.Branch,
                        Name = $"{Context.Projects.First(p => p.Id == c.ProjectId).Name}/{c.Name}",
                        Tag = $"{Context.Projects.First(p => p.Id == c.ProjectId).Name}-{c.Name}",
                        Server = Context.Servers.First(s => s.Id == c.ServerId).Name
                    }));
                return MarkNext;
            };
            return transformDefinition;
        }

        public TransformDefinition MarkNext()
        {
            TransformDefinition transformDefinition = new TransformDefinition("Следующий контур");
            transformDefinition.GetNextStage = () =>
            {
                // Pops the head of the queue. On an empty array First is null, so Current becomes
                // null and the ?. skips the removal.
                Context.Current = (JObject)Context.Queue.First;
                Context.Queue.First?.Remove();

                // The cast gives both branches of the conditional one type. A null Current means
                // the queue is drained.
                return Context.Current != null ? (Func<IStageDefinition>)MarkRun : Success;
            };
            return transformDefinition;
        }

        public CommandDefinition MarkRun()
        {
            CommandDefinition commandDefinition = new CommandDefinition("Ставим отметку контуру", "Server.Contour.Execute");
            commandDefinition.GetData = (CommandData stage) =>
            {
                // The command goes to the agent whose handler name is the contour's server name,
                // taken from the queue item.
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = (string)Context.Current["Server"];
                return new
                {
                    Tag = (string)Context.Current["Tag"],
                    Command = "System.Contour.Pending.Mark",
                    Data = new
                    {
                        InitObject.Kind,
                        InitObject.Event,
                        InitObject.Branch
                    },
                    Expire = "00:01:00"
                };
            };
            commandDefinition.GetNextStage = () =>
            {
                JToken response = Result["Response"];
                // A contour is added to Marked only when the response reports Applied. A response
                // that is not applied adds the contour to neither list.
                if ((bool)response[nameof(StateResult.Applied)])
                {
                    Context.Marked.Add((string)Context.Current["Name"]);
                }
                Context.CurrentBranch = (string)response[nameof(StateResult.Branch)];
                // When the agent reports a branch that differs from the one queued from the
                // registry, RegistryBranchUpdate stores it before the loop continues. Otherwise
                // the loop goes straight to the next contour.
                return Context.CurrentBranch != (string)Context.Current["Branch"] ? RegistryBranchUpdate : MarkNext;
            };
            commandDefinition.GetNextErrorStage = () =>
            {
                // Records the failure as "name: message", for example "Alpha/dev: timeout". Error
                // is then cleared so it does not carry into later stages or the Failed end, and
                // the loop continues.
                Context.Failed.Add((string)$"{Context.Current["Name"]}: {Error?.Message}");
                Error = null;
                return MarkNext;
            };
            return commandDefinition;
        }

        public CRUDDefinition RegistryBranchUpdate()
        {
            CRUDDefinition cRUDDefinition = new CRUDDefinition("Освежаем ветку контура в реестре", "Contour", "Update");
            // The update sends only Id and Branch, taken from the current queue item and the
            // branch the agent reported.
            cRUDDefinition.GetData = (CRUDData stage) => new
            {
                Model = new
                {
                    Id = (long)Context.Current["Id"],
                    Branch = Context.CurrentBranch
                }
            };
            // Returns to the loop, so the next contour is processed after the registry write.
            cRUDDefinition.GetNextStage = () => MarkNext;
            return cRUDDefinition;
        }

        /// <summary>
        /// These explicit IProcessScript members only forward to the base-class methods of the same
        /// name.
        /// </summary>
        JObject IProcessScript.GetContext()
        {
            return GetContext();
        }

        JObject IProcessScript.GetSession()
        {
            return GetSession();
        }

        void IProcessScript.Clear()
        {
            Clear();
        }

        void IProcessScript.SetResult(StageResult result)
        {
            SetResult(result);
        }

        void IProcessScript.SetContext(JObject context)
        {
            SetContext(context);
        }

        void IProcessScript.SetSession(JObject session)
        {
            SetSession(session);
        }
    }
}
