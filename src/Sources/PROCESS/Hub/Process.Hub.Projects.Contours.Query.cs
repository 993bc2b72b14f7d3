/*
 * Builds a JSON view of a project's contours together with their servers. CrudContourQuery loads
 * the contours for ProjectId. CrudServerQuery loads the servers those contours reference.
 * ContoursViewBuild sends both arrays as JSON to a build agent, where a jq program reshapes them.
 * The last log line that starts with '[' is parsed as the view and returned by Success. If no such
 * line exists, the process fails with NoViewReport.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CRUD.Models.Contour;
using CRUD.Models.Server;
using SAL.Schema;
using SAL.Schema.Filters;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS
{
    public class HubProjectsContoursQueryInitObject
    {
        public long ProjectId { get; set; }
    }

    /// <summary>
    /// Each stage fills one member: the first query fills Contours, the second fills Servers and
    /// the script stage fills View. Every stage therefore depends on the one before it having run.
    /// </summary>
    public class HubProjectsContoursQueryContext
    {
        public ContourEntity[] Contours { get; set; }

        public ServerEntity[] Servers { get; set; }

        public JArray View { get; set; }
    }

    public class HubProjectsContoursQueryProcessResult
    {
        /// <summary>
        /// Holds the jq-built array exactly as it was parsed from the agent log.
        /// </summary>
        public JArray Contours { get; set; }
    }

    [Process("Hub.Projects.Contours.Query")]
    public class HubProjectsContoursQuery : BaseTypedProcess<HubProjectsContoursQueryInitObject, HubProjectsContoursQueryContext, HubProjectsContoursQueryProcessResult>, IProcessScript
    {
        public HubProjectsContoursQuery(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        public StartDefinition Start() => new StartDefinition(nameof(Start))
        {
            GetNextStage = () => CrudContourQuery
        };

        public EndDefinition Failed() => new EndDefinition(nameof(Failed))
        {
            GetData = stage => FailedResult(Error)
        };

        public EndDefinition Success() => new EndDefinition(nameof(Success))
        {
            GetData = stage => SuccessResult(new HubProjectsContoursQueryProcessResult
            {
                Contours = Context.View
            })
        };

        public CRUDQuery<ContourEntity> CrudContourQuery() => new CRUDQuery<ContourEntity>("Получаем контуры проекта")
        {
            GetData = stage => new CRUDQueryRequest
            {
                Filter = (FilterNode)Filter("And", Condition("long", nameof(ContourEntity.ProjectId), "Equal", InitObject.ProjectId))
            },
            GetNextStage = result =>
            {
                Context.Contours = result.Models;

                return CrudServerQuery;
            }
        };

        public CRUDQuery<ServerEntity> CrudServerQuery() => new CRUDQuery<ServerEntity>("Получаем серверы контуров")
        {
            GetData = stage => new CRUDQueryRequest
            {
                Filter = (FilterNode)Filter("And", Condition("long[]", nameof(ServerEntity.Id), "In", Context.Contours.Select(x => x.ServerId).ToArray()))
            },
            GetNextStage = result =>
            {
                Context.Servers = result.Models;

                return ContoursViewBuild;
            }
        };

        /// <summary>
        /// For each contour, jq emits the following fields. ContourName comes from Name,
        /// SourceBranch from Branch and Stand from Domain. AllowImmutableRepos defaults to false.
        /// platform is built from Mode, AppVersion and Status. Servers is an object keyed by server
        /// Name, holding only the servers whose Id equals the contour's ServerId. Endpoint joins
        /// Address and Port: Address node1 with Port 443 gives node1:443, node1 alone without a
        /// Port, and an empty string when there is no Address.
        /// </summary>
        public ScriptDefinition ContoursViewBuild() => new ScriptDefinition("Собираем представление контуров")
        {
            // Контуры и серверы из БД — через stdin, не через env
            Script = @"set -euo pipefail
JSON_INPUT=$(cat)
CONTOURS=$(echo ""$JSON_INPUT"" | jq -c '.Contours')
SERVERS=$(echo ""$JSON_INPUT"" | jq -c '.Servers')

jq -nc --argjson contours ""$CONTOURS"" --argjson servers ""$SERVERS"" \
'$contours | map(
  .ServerId as $sid
  | { platform: { Mode: .Mode, AppVersion: .AppVersion, Status: .Status } } as $cfg
  | ($cfg.platform // {}) as $platform
  | ($cfg.hosts // []) as $hosts
  | ($servers | map(select(.Id == $sid))) as $srvs
  | ($platform.infra_overrides.nodes // {}) as $nodes
  | ($srvs | map({ key: .Name, value: (
        ($nodes[.Name] // {}) as $n
        | $n + {
            FQDN:               .FQDN,
            Abilities:          .Abilities,
            Address:            (.Address // """"),
            Endpoint:           (if (.Address // null) then ""\(.Address)\(if (.Port // null) then "":\(.Port)"" else """" end)"" else """" end),
            AllowImmutableRepos: (.AllowImmutableRepos // false),
            Status:             .Status,
            Message:            .Message,
            UpdatedAt:          .UpdatedAt
          }
      )}) | from_entries) as $serversMap
  | {
      ""ContourName"": .Name,
      ""SourceBranch"": .Branch,
      ""Stand"": .Domain,
      ""AllowImmutableRepos"": (.AllowImmutableRepos // false),
      ""UpdatedAt"": .UpdatedAt,
      ""Set"": $hosts,
      ""platform"": $platform,
      ""Servers"": $serversMap
    }
)'",
            GetData = stage =>
            {
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = "builder_main";

                // Both context arrays are serialized under the keys Contours and Servers, which
                // are the names the jq script reads with .Contours and .Servers.
                return new
                {
                    JSONInput  = JsonConvert.SerializeObject(new { Contours = Context.Contours, Servers = Context.Servers }),
                    SecretKeys = new[] { "NPM_TOKEN" },
                    Script     = "build_contours_view",
                    From       = nameof(ContoursViewBuild),
                    Timeout    = "00:00:30"
                };
            },
            GetNextStage = () =>
            {
                // The -c flag makes jq print the whole array on one line, so the last line
                // starting with '[' is the report. An empty contour list makes the script print
                // [], which still parses and gives an empty view.
                var line = ((string)Result["LogTail"]).Split('\n').LastOrDefault(l => l.StartsWith("["));

                if (line == null)
                {
                    // Error is set before returning Failed because the Failed end stage returns
                    // it. Here the code is a literal string rather than a constant.
                    Error = SALError.Create("NoViewReport", $"Агент сборки не вернул представление контуров проекта {InitObject.ProjectId}");

                    return Failed;
                }

                Context.View = JArray.Parse(line);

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
