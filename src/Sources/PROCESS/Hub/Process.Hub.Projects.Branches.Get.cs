/*
 * Returns the branch names of a project's repository together with that repository's URL.
 * ProjectLayersGet collects the layer ids linked to ProjectId, and LayersGet picks one of those
 * layers that has a repository. BranchesRead then runs a shell script on a build agent and parses
 * the branch list out of its log. Each stage writes to the shared context that the next stage
 * reads, first LayerIds, then Repo, then Branches. A project with no layers, or with no layer that
 * has a repository, ends at Failed with the matching error code.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Text;
using Newtonsoft.Json.Linq;
using CRUD.Models.ProjectLayer;
using CRUD.Models.Layer;
using SAL.Schema;
using SAL.Schema.Filters;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS
{
    public class HubProjectsBranchesGetInitObject
    {
        public long ProjectId { get; set; }
    }

    public class HubProjectsBranchesGetContext
    {
        /// <summary>
        /// Filled from the project-layer links. When it is empty the process stops at Failed before
        /// LayersGet can query with it.
        /// </summary>
        public long[] LayerIds { get; set; }

        // репозиторий первого слоя — он же ответ .Repo
        public string Repo { get; set; }

        // результат BranchesRead
        public string[] Branches { get; set; }
    }

    public class HubProjectsBranchesGetProcessResult
    {
        public string[] Branches { get; set; }
        public string Repo { get; set; }
    }

    /// <summary>
    /// Each code equals its own constant name through nameof. The Description text mirrors the
    /// message passed to SALError.Create.
    /// </summary>
    public class HubProjectsBranchesGetErrors
    {
        [Description("У проекта нет слоёв — веток взять неоткуда")]
        public const string ProjectHasNoLayers = nameof(ProjectHasNoLayers);

        [Description("У слоёв проекта нет репозиториев — веток взять неоткуда")]
        public const string NoLayerRepo = nameof(NoLayerRepo);
    }

    [Process("Hub.Projects.Branches.Get")]
    public class HubProjectsBranchesGet : BaseTypedProcess<HubProjectsBranchesGetInitObject, HubProjectsBranchesGetContext, HubProjectsBranchesGetProcessResult>, IProcessScript
    {
        public HubProjectsBranchesGet(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        public StartDefinition Start() => new StartDefinition(nameof(Start))
        {
            GetNextStage = () => ProjectLayersGet
        };

        public EndDefinition Failed() => new EndDefinition(nameof(Failed))
        {
            GetData = stage => FailedResult(Error)
        };

        public EndDefinition Success() => new EndDefinition(nameof(Success))
        {
            GetData = stage => SuccessResult<HubProjectsBranchesGetProcessResult>(new HubProjectsBranchesGetProcessResult
            {
                Branches = Context.Branches,
                Repo     = Context.Repo
            })
        };

        public CRUDQuery<ProjectLayerEntity> ProjectLayersGet() => new CRUDQuery<ProjectLayerEntity>("Получаем связи слоёв")
        {
            GetData = stage => new CRUDQueryRequest
            {
                Filter = (FilterNode)Filter("And", Condition("long", nameof(ProjectLayerEntity.ProjectId), "Equal", InitObject.ProjectId))
            },
            GetNextStage = result =>
            {
                Context.LayerIds = result.Models.Select(x => x.LayerId).ToArray();

                if (Context.LayerIds.Length == 0)
                {
                    Error = SALError.Create(
                        HubProjectsBranchesGetErrors.ProjectHasNoLayers,
                        $"У проекта {InitObject.ProjectId} нет слоёв — веток взять неоткуда");

                    return Failed;
                }

                return LayersGet;
            }
        };

        /// <summary>
        /// Only layers in LayerIds whose Repo is not the empty string qualify. Ascending Id order
        /// makes the lowest such id win: with LayerIds [7, 3, 5] where layer 3 has an empty Repo,
        /// layer 5 is picked.
        /// </summary>
        public CRUDQueryFirst<LayerEntity> LayersGet() => new CRUDQueryFirst<LayerEntity>("Первый слой проекта с репозиторием")
        {
            GetData = stage => new CRUDQueryFirstRequest
            {
                Filter  = (FilterNode)Filter("And",
                    Condition("long[]", nameof(LayerEntity.Id), "In", Context.LayerIds),
                    Condition("string", nameof(LayerEntity.Repo), "NotEqual", "")),
                OrderBy = new OrderBy { Name = nameof(LayerEntity.Id), Desc = false },
                Default = true
            },
            GetNextStage = result =>
            {
                // A null Model means no linked layer passed the filter.
                if (result.Model == null)
                {
                    Error = SALError.Create(
                        HubProjectsBranchesGetErrors.NoLayerRepo,
                        "У слоёв проекта нет репозиториев — веток взять неоткуда");

                    return Failed;
                }

                Context.Repo = result.Model.Repo;

                return BranchesRead;
            }
        };

        /// <summary>
        /// The script takes the repository URL as its first argument. It puts the GIT_TOKEN value
        /// into an https URL as oauth2 credentials, lists the remote heads with git ls-remote,
        /// strips the refs/heads/ prefix and sorts the names. It base64-encodes the
        /// newline-separated list with wrapping turned off, so the list travels as a single
        /// BRANCHES_B64= log line.
        /// </summary>
        public ScriptDefinition BranchesRead() => new ScriptDefinition("Читаем ветки репозитория")
        {
            Script = @"set -euo pipefail
REPO=""$1""
AUTH=$(printf %s ""$REPO"" | sed ""s|https://|https://oauth2:${GIT_TOKEN}@|"")
BRANCHES=$(git ls-remote --heads ""$AUTH"" | sed 's|.*refs/heads/||' | sort)
echo ""BRANCHES_B64=$(printf %s ""$BRANCHES"" | base64 -w0)""",
            GetData = stage =>
            {
                // The stage is sent to the named agent handler. The returned object passes Repo as
                // the script argument, lists GIT_TOKEN among the secret keys and allows thirty
                // seconds.
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = "builder_main";

                return new
                {
                    Args       = new[] { Context.Repo },
                    SecretKeys = new[] { "GIT_TOKEN" },
                    Script     = "branches_get",
                    From       = nameof(BranchesRead),
                    Timeout    = "00:00:30"
                };
            },
            GetNextStage = () =>
            {
                const string marker = "BRANCHES_B64=";

                // Starting from an empty array means a log without a usable marker line still ends
                // in Success, with no branches rather than null.
                Context.Branches = Array.Empty<string>();

                foreach (var line in ((string)Result["LogTail"]).Split('\n'))
                {
                    // The length check skips the bare marker that is printed when the remote has
                    // no heads, because base64 of empty input is empty. If several marker lines
                    // appear, the last one wins.
                    if (line.StartsWith(marker) && line.Length > marker.Length)
                    {
                        // Trim drops trailing whitespace such as a carriage return before
                        // decoding. The UTF-8 text is split on newlines with empty entries
                        // dropped, so a decoded "dev\nmain" yields ["dev", "main"].
                        Context.Branches = Encoding.UTF8.GetString(Convert.FromBase64String(line[marker.Length..].Trim()))
                            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    }
                }

                return Success;
            }
        };

        JObject IProcessScript.GetContext() => base.GetContext();

        JObject IProcessScript.GetSession() => base.GetSession();

        void IProcessScript.Clear() => base.Clear();

        void IProcessScript.SetResult(StageResult result) => base.SetResult(result);

        void IProcessScript.SetContext(JObject context) => base.SetContext(context);

        void IProcessScript.SetSession(JObject session) => base.SetSession(session);
    }
}
