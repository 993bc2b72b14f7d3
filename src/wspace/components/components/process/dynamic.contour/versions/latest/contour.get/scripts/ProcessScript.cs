/*
 * Builds a summary of the contour as a chain of stages. Start runs the Dynamic.BranchInfo command,
 * and the identity it returns decides whether branch protection is read before the environment
 * values. Next come the environment values of group Contour, then three properties of every
 * artifact, which PrepareData folds into counts per project. Each stage stores what it received in
 * Context before it names the next stage, so Success can return identity, protection, environment
 * and projects together.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using CRUD.Models;
using SAL.Schema.Filters;
using ELTATIX.Script.Helpers;
using CRUD.Models.Artifact;
using CRUD.Models.EnvironmentValue;

namespace ELTATIX.Sources.PROCESS
{
    [Process("System.Contour.GetInfo")]
    public class SystemContourGetInfo : BaseTypedProcess<SystemContourGetInfoInitObject, SystemContourGetInfoContext, SystemContourGetInfoProcessResult>, IProcessScript
    {
        public SystemContourGetInfo(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer => "system";

        #region API Definitions

        /// <summary>
        /// Entry stage: it does no work of its own and passes straight to IdentityGet.
        /// </summary>
        public StartDefinition Start()
        {
            return new StartDefinition("Start")
            {
                GetNextStage = () => IdentityGet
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
                GetData = stage => SuccessResult(new SystemContourGetInfoProcessResult
                {
                    Identity = Context.Identity,
                    Protection = Context.Protection,
                    Env = Context.Env,
                    Projects = Context.Projects
                })
            };
        }
        #endregion API Definitions

        #region Services

        public CommandDefinition IdentityGet()
        {
            return new CommandDefinition("Читаем паспорт контура", "Dynamic.BranchInfo")
            {
                GetData = stage => new { },
                GetNextStage = () =>
                {
                    // The command output is kept as a JObject, and Success returns it as Identity.
                    Context.Identity = Result.ToObject<JObject>();
                    // A missing Mode casts to null, so, like any value other than sealed, it leads
                    // to ProtectionGet. Sealed contours skip that stage and leave
                    // Context.Protection unset.
                    return (string)Context.Identity["Mode"] == "sealed" ? EnvGet : ProtectionGet;
                }
            };
        }

        public CRUDQuery<EnvironmentValueEntity> EnvGet()
        {
            return new CRUDQuery<EnvironmentValueEntity>("Читаем окружение контура")
            {
                GetData = stage => new CRUDQueryRequest
                {
                    Filter = (FilterNode)QB.Filter("And", new object[] {
                        QB.Condition("string", "Group", "Equal", "Contour")
                    }),
                    Limit = 1000
                },
                GetNextStage = result =>
                {
                    Context.Env = result.Models;
                    return ArtifactsGet;
                }
            };
        }

        public CRUDQueryProperties<ArtifactEntity> ArtifactsGet()
        {
            return new CRUDQueryProperties<ArtifactEntity>("Читаем артефакты")
            {
                GetData = stage => new CRUDQueryPropertiesRequest<ArtifactEntity>
                {
                    Filter = (FilterNode)QB.Filter("And", new object[] { }),
                    Limit = 100000
                }.Select(x => x.Project, x => x.Origin, x => x.Compile_Errors),
                GetNextStage = result =>
                {
                    // Wrapped in a JArray so PrepareData can go through it as JSON objects.
                    Context.Artifacts = new JArray(result.Models);
                    return PrepareData;
                }
            };
        }

        public TransformDefinition PrepareData()
        {
            return new TransformDefinition("Подготовка данных")
            {
                GetNextStage = () =>
                {
                    // Example: artifacts of project A with origins git, git and draft give git 2
                    // and draft 1, and any other origin counts toward neither. Groups are sorted
                    // by project name. errCount is the number of distinct type_name values among
                    // artifacts whose Compile_Errors is present and not JSON null.
                    var groupedArtifacts = Context.Artifacts
                        .OfType<JObject>()
                        .GroupBy(a => (string)a["Project"])
                        .OrderBy(g => g.Key)
                        .Select(g => JObject.FromObject(new
                        {
                            project = g.Key,
                            git = g.Count(a => (string)a["Origin"] == "git"),
                            draft = g.Count(a => (string)a["Origin"] == "draft"),
                            errCount = g.Where(a => a["Compile_Errors"] != null && a["Compile_Errors"].Type != JTokenType.Null)
                                        .Select(a => (string)a["type_name"]).Distinct().Count()
                        }));

                    Context.Projects = JArray.FromObject(groupedArtifacts);

                    return Success;
                }
            };
        }

        public CommandDefinition ProtectionGet()
        {
            return new CommandDefinition("Читаем защиту веток", "Dynamic.Protection.Get")
            {
                GetData = stage => new { },
                GetNextStage = () =>
                {
                    // Stored so Success can return it. Both branches then go on to EnvGet.
                    Context.Protection = Result.ToObject<JObject>();
                    return EnvGet;
                }
            };
        }

        #endregion Services

        #region IProcessScript Interface

        /// <summary>
        /// These explicit interface members pass each call to the base-class method of the same
        /// name.
        /// </summary>
        JObject IProcessScript.GetContext() => GetContext();
        JObject IProcessScript.GetSession() => GetSession();
        void IProcessScript.Clear() => Clear();
        void IProcessScript.SetResult(StageResult result) => SetResult(result);
        void IProcessScript.SetContext(JObject context) => SetContext(context);
        void IProcessScript.SetSession(JObject session) => SetSession(session);

        #endregion IProcessScript Interface
    }
}
