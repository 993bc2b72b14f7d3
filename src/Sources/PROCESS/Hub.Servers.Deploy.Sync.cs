/*
 * Runs a staged process that checks out the "deploy" template repository on one server's agent and
 * records the run as a server operation. Stages chain through GetNextStage lambdas: Start,
 * ServerGet, RepositoryGet, OperationAdd, OperationLogFile and DeploySync, then OperationSucceed
 * and Success, or OperationFail and Failed when the script errors. Each stage stores its output in
 * Context, and later stages read it, so the order is required: Server and Ref must be set before
 * the operation row is added, and OperationId before any patch. The final result carries the
 * operation id, log name and commit.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;
using CRUD.Models.AdapterRepository;

using CRUD.Core.Contract;

using SAL.Abstractions;
using SAL.Schema.Filters;

using ELTATIX.Sources.PROCESS;

using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

using STARTER = ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition;
using SCRIPTER = ELTATIX.Common.Definitions.Stages.Definitions.ScriptDefinition;
using COMMANDER = ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition;
using ENDER = ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition;

using ADD = ELTATIX.Common.Definitions.Stages.Definitions.CRUDAdd<CRUD.Models.ServerOperation.ServerOperationEntity>;
using UPDATE = ELTATIX.Common.Definitions.Stages.Definitions.CRUDUpdate<CRUD.Models.ServerOperation.ServerOperationEntity>;
using GET = ELTATIX.Common.Definitions.Stages.Definitions.CRUDGet<CRUD.Models.Server.ServerEntity>;
using QUERY = ELTATIX.Common.Definitions.Stages.Definitions.CRUDQuerySingle<CRUD.Models.AdapterRepository.AdapterRepositoryEntity>;
using static ELTATIX.Script.Helpers.QB;

using System;
using System.Linq;
using System.Net.Http;

namespace ELTATIX.Sources.PROCESS;

[Process("Hub.Servers.Deploy.Sync")]
public class HubServersDeploySync : BaseTypedProcess<HubServersDeploySyncInitObject, HubServersDeploySyncContext, HubServersDeploySyncProcessResult>, IProcessScript
{
    public HubServersDeploySync(JToken initObject, JObject session)
        : base(initObject, session)
    {
    }

    public override string Layer
    {
        get
        {
            return "platform";
        }
    }

    public StartDefinition Start()
    {
        StartDefinition result = new StartDefinition("Start");

        result.GetNextStage =
        () =>
        {
            // Start does no work of its own; it only hands control to the server lookup.
            return () => ServerGet();
        };

        return result;
    }

    public EndDefinition Failed()
    {
        EndDefinition result = new EndDefinition("Failed");

        result.GetData =
        (stage) =>
        {

            // Returns whatever is in Error at that moment; ServerGet replaces a not-found error
            // with ServerNotFound before routing here.
            return FailedResult(Error);
        };

        return result;
    }

    public EndDefinition Success()
    {
        EndDefinition result = new EndDefinition("Success");

        result.GetData =
        (stage) =>
        {

            // All three values come from Context, set by OperationAdd and DeploySync, so this
            // stage is reached only after both have run.
            return SuccessResult(new HubServersDeploySyncProcessResult
            {
                OperationId = Context.OperationId,
                LogName = Context.LogName,
                Commit = Context.Commit
            });
        };

        return result;
    }

    //Задача 1: Находим сервер

    public GET ServerGet()
    {
        GET result = new GET("Получаем сервер");

        result.GetData =
        (stage) =>
        {
            return new CRUDGetRequest
            {
                Id = InitObject.ServerId
            };
        };

        result.GetNextStage =
        (CRUDModelResult<ServerEntity> result) =>
        {
            // Later stages read the server's Id and Name from here, for the operation row, log
            // name and agent routing.
            Context.Server = result.Model;
            return () => RepositoryGet();
        };

        result.GetNextErrorStage =
        () =>
        {
            // Only EntityNotFound is turned into ServerNotFound and sent to Failed; for any other
            // code this returns null instead of a stage.
            if (Error.Code == "EntityNotFound"){
                Error = SALError.Create("ServerNotFound", $"Сервера #{InitObject.ServerId} нет", null);
                return () => Failed();
            }

            return null;
        };

        return result;
    }

    //Задача 2: Находим репозиторий шаблона

    public QUERY RepositoryGet()
    {
        QUERY result = new QUERY("Получаем репозиторий шаблона");

        result.GetData =
        (stage) =>
        {
            CRUDQuerySingleRequest  request = new CRUDQuerySingleRequest();

            // The single repository whose Name equals "deploy" is taken as the template source.
            request.Filter = Filter("And",
                Condition("string", "Name", "Equal", "deploy")
            );

            return request;
        };

        result.GetNextStage =
        (result) =>
        {
            Context.Repository = result.Model;
            // An empty or whitespace Ref falls back to the repository's MainBranch; otherwise it
            // is trimmed, so " v2 " becomes "v2".
            Context.Ref = String.IsNullOrWhiteSpace(InitObject.Ref) ? Context.Repository.MainBranch : InitObject.Ref.Trim();
            return () => OperationAdd();
        };

        return result;
    }

    //Задача 3: Журналируем

    public ADD OperationAdd()
    {
        ADD result = new ADD("Журналируем синхронизацию");

        result.GetData =
        (stage) =>
        {
            // Session["ProcessId"] is converted to long to link the operation row to this process
            // run; the summary names the ref being deployed.
            return new ServerOperationEntity
            {
                ServerId = Context.Server.Id,
                Type = "Server.Deploy.Sync",
                Status = "running",
                ProcessId = (long)Session["ProcessId"],
                Summary = Context.Server.Name + ": шаблон deploy → " + Context.Ref
            };
        };

        result.GetNextStage =
        (CRUDModelResult<ServerOperationEntity> result) =>
        {
            Context.OperationId = result.Model.Id;
            //Лог операции лежит в каталоге операций /var/lib/sal-agent/operations
            Context.LogName = $"deploy_sync_{Context.Server.Name}_{Context.OperationId}";
            return () => OperationLogFile();
        };

        return result;
    }

    //Задача 4: Путь лога в журнал

    public UPDATE OperationLogFile()
    {
        UPDATE result = new UPDATE("Путь лога в журнал");

        result.GetData =
        (stage) =>
        {
            // Same name as the agent log, so operation 42 on "web1" points to
            // /var/lib/sal-agent/operations/deploy_sync_web1_42.log.
            return CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                .Set(x => x.LogFile, "/var/lib/sal-agent/operations/" + Context.LogName + ".log");
        };

        result.GetNextStage =
        (CRUDModelResult<ServerOperationEntity> result) =>
        {
            return () => DeploySync();
        };

        return result;
    }

    //Задача 5: Выкладка шаблона на сервер

    public SCRIPTER DeploySync()
    {
        SCRIPTER result = new SCRIPTER("Шаблон deploy на сервер");

        // The script takes the repo URL as $1 and the ref as $2 and puts GIT_TOKEN into the https
        // URL. It reads its own container's /deploy mount source and image, then runs a throwaway
        // container of that image on the host directory to fetch and detach-checkout the ref. It
        // prints a DEPLOY_COMMIT line with the short hash and subject; set -euo pipefail makes any
        // failed step end the script with an error.
        result.Script = @"set -euo pipefail
REPO=""$1""; REF=""$2""
AUTH=$(printf %s ""$REPO"" | sed ""s|https://|https://oauth2:${GIT_TOKEN}@|"")
# У агента шаблон смонтирован только на чтение (/deploy): каталог сервера — источник
# монтирования, git — одноразовым контейнером из образа самого агента (git в нём есть)
SELF=$(hostname)
HOST_DIR=$(docker inspect -f '{{range .Mounts}}{{if eq .Destination ""/deploy""}}{{.Source}}{{end}}{{end}}' ""$SELF"")
IMAGE=$(docker inspect -f '{{.Config.Image}}' ""$SELF"")
[ -n ""$HOST_DIR"" ] || { echo ""у агента нет монтирования /deploy""; exit 1; }
# Локальные правки каталога сервера checkout не перезапишет — неуспех, разбор в Manual
docker run --rm --entrypoint sh -v ""$HOST_DIR:/repo"" -e AUTH=""$AUTH"" -e REF=""$REF"" ""$IMAGE"" -c '
set -e
cd /repo
git config --global --add safe.directory /repo
git fetch --quiet -- ""$AUTH"" ""$REF""
git checkout --quiet --detach FETCH_HEAD
# git не хранит бит исполнения у части скриптов — без него рождение не запустит их
chmod +x scripts/*.sh
echo ""DEPLOY_COMMIT=$(git log -1 --format=""%h %s"")""
'";

        result.GetData =
        (stage) =>
        {
            // Routes the command to the agent handler named after the server, so the script runs
            // on that server's agent.
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = Context.Server.Name;

            // Args order must match $1 and $2 in the script; Passwords lists GIT_TOKEN, the
            // variable the script reads, and Timeout caps the run at five minutes.
            return new
            {
                Args = new[] { Context.Repository.Repo, Context.Ref },
                Passwords = new[] { "GIT_TOKEN" },
                LogName = Context.LogName,
                Step = "DeploySync",
                Timeout = "00:05:00"
            };
        };

        result.GetNextStage =
        () =>
        {
            string commitMarker = "DEPLOY_COMMIT=";
            // Takes the first LogTail line starting with the marker and keeps the rest, so
            // "DEPLOY_COMMIT=a1b2c3d Fix x" yields "a1b2c3d Fix x", hash plus subject. First
            // throws if no line matches.
            Context.Commit = ((string)Result["LogTail"]).Split('\n').First(x => x.StartsWith(commitMarker)).Substring(commitMarker.Length).Trim();

            return () => OperationSucceed();
        };

        result.GetNextErrorStage =
        () =>
        {
            // Any script error goes through OperationFail first, so the operation row is closed
            // before the process ends in Failed.
            return () => OperationFail();
        };

        return result;
    }

    //Задача 6: Закрываем журнал успехом

    public UPDATE OperationSucceed()
    {
        UPDATE result = new UPDATE("Закрываем журнал успехом");

        result.GetData =
        (stage) =>
        {
            // Status, a new summary with the resolved ref and commit, and the UTC finish time are
            // written in one patch.
            return CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                .Set(x => x.Status, "succeeded")
                .Set(x => x.Summary, $"{Context.Server.Name}: шаблон deploy на {Context.Ref} ({Context.Commit})")
                .Set(x => x.FinishedAt, DateTime.UtcNow);
        };

        result.GetNextStage =
        (CRUDModelResult<ServerOperationEntity> result) =>
        {
            return () => Success();
        };

        return result;
    }

    //Закрываем журнал неуспехом

    public UPDATE OperationFail()
    {
        UPDATE result = new UPDATE("Закрываем журнал неуспехом");

        result.GetData =
        (stage) =>
        {
            // Only status and finish time change; the summary written at OperationAdd stays as it
            // was.
            return CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                .Set(x => x.Status, "failed")
                .Set(x => x.FinishedAt, DateTime.UtcNow);
        };

        result.GetNextStage =
        (CRUDModelResult<ServerOperationEntity> result) =>
        {
            return () => Failed();
        };

        return result;
    }
}
