/*
 * Finishes a release build as a chain of stages. Two shell scripts run on a builder agent: the
 * first wraps each core base image with one shared bundle layer per service, and the second pushes
 * those images. The release record is then patched to built and the operation journal is closed.
 * On success, attached tasks are drained one by one from a queue: each is moved to in_release and
 * handed to a sub-process. A boundary region groups the artifacts of dynamic layers, fetches each
 * artifact's dependents by command, and collects every dependent outside that set as a violation.
 * All stages pass state through Context.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using CRUD.Core.Contract;
using CRUD.Models.AdapterImage;
using CRUD.Models.Artifact;
using CRUD.Models.Issue;
using CRUD.Models.Layer;
using CRUD.Models.Release;
using CRUD.Models.ServerOperation;

namespace ELTATIX.Sources.PROCESS
{
    public partial class HubCommonReleasesBuild : BaseTypedProcess<HubCommonReleasesBuildInitObject, HubCommonReleasesBuildContext, HubCommonReleasesBuildProcessResult>, IProcessScript
    {
        /// <summary>
        /// Runs on the Server.Agent handler builder_main with a five-minute limit. Any failure
        /// under set -euo pipefail aborts the script, and the stage then moves to OperationFail.
        /// </summary>
        public ScriptDefinition BuildImages()
        {
            // Each pair gives a base image, a core version argument and a service suffix. The
            // script writes a two-line Dockerfile and tags the build as project-service:version.
            // Both processhandler services use the same base and argument 8, so they differ only
            // in tag.
            return new ScriptDefinition("Собираем sealed-образы")
            {
                Script = """
                set -euo pipefail
                JOB="$1"; VERSION="$3"; PROJECT="$5"
                ROOT="/var/lib/builder/jobs/$JOB"
                # Sealed-образ = базовый образ ядра (байт в байт) + слой с бандлом:
                # переключение режима — конфигурацией контура, не пересборкой хоста.
                # Бандл ОДИН на все сервисы — каждый хост активирует из него своё:
                # eltatix — процессы + CRUD-модели (и CRUD-команды на шине), ph — обработчики,
                # прораб — каталог артефактов (импорт layers/* в artifacts).
                # crud-runtime не собирается: на sealed CRUD несёт eltatix; вернуть при
                # масштабировании — "crud-runtime|$7|crud"
                for PAIR in "eltatix-runtime|$6|eltatix" "processhandler-runtime|$8|processhandler-front" "processhandler-runtime|$8|processhandler-back" "dynamic-configurator|$9|configurator"; do
                    IFS='|' read -r BASE COREVER SVC <<< "$PAIR"
                    cat > "$ROOT/Dockerfile.$SVC" <<EOF
                FROM registry.example/$BASE:$COREVER
                COPY out/ /app/bundle/
                EOF
                    docker build -q -f "$ROOT/Dockerfile.$SVC" \
                        -t "registry.example/$PROJECT-$SVC:$VERSION" "$ROOT"
                    echo "образ $PROJECT-$SVC:$VERSION собран (FROM $BASE:$COREVER)"
                done
                """,
                GetData = stage => { stage.CommandHandlerType = "Server.Agent"; stage.CommandHandlerName = "builder_main"; return new { BaseArgs = Context.BaseArgs, AppName = Context.LogName, Task = "BuildImages", MaxTime = "00:05:00" }; },
                GetNextStage = () => RegistryPush,
                GetNextErrorStage = () => OperationFail,
            };
        }

        //образы — в реестр (env из контура: REGISTRY_USER/REGISTRY_PASSWORD)
        public ScriptDefinition RegistryPush()
        {
            // The password is piped through stdin rather than placed on the command line. The Env
            // array names the two variables this script reads.
            return new ScriptDefinition("Публикуем образы в реестр")
            {
                Script = """
                set -euo pipefail
                VERSION="$3"; PROJECT="$5"
                printf '%s' "$REGISTRY_PASSWORD" | docker login registry.example -u "$REGISTRY_USER" --password-stdin >/dev/null
                for SVC in eltatix processhandler-front processhandler-back configurator; do
                    docker push -q "registry.example/$PROJECT-$SVC:$VERSION"
                    echo "образ $PROJECT-$SVC:$VERSION в реестре"
                done
                """,
                GetData = stage => { stage.CommandHandlerType = "Server.Agent"; stage.CommandHandlerName = "builder_main"; return new { BaseArgs = Context.BaseArgs, Env = new[] { "REGISTRY_USER", "REGISTRY_PASSWORD" }, AppName = Context.LogName, Task = "RegistryPush", MaxTime = "00:05:00" }; },
                GetNextStage = () => ReleaseBuilt,
                GetNextErrorStage = () => OperationFail,
            };
        }

        /// <summary>
        /// The patch applies only while the release Status still equals building, because of the
        /// When filter.
        /// </summary>
        public CRUDUpdate<ReleaseEntity> ReleaseBuilt()
        {
            // Image names are formed as project-service:version, so project hub and version 1.4.0
            // give hub-eltatix:1.4.0. Each layer's commit is looked up by layer name. An adapter
            // counts as Built when its AdapterRefs entry is not null.
            return new CRUDUpdate<ReleaseEntity>("Релиз собран")
            {
                GetData = stage => CRUDPatch.Of<ReleaseEntity>(Context.ReleaseId)
                    .Set(x => x.Status, "built").Set(x => x.BuiltAt, DateTime.UtcNow)
                    .Set(x => x.Layers, new JArray(Context.Layers.Select(l => JObject.FromObject(new { Name = l.Name, Repo = l.Repo, Commit = (string)Context.LayerCommits[l.Name] }))))
                    .Set(x => x.Images, new JArray(new[] { "eltatix", "processhandler-front", "processhandler-back", "configurator" }.Select(s => $"{Context.Project.Name}-{s}:{Context.Version}")))
                    .Set(x => x.Core, Context.Core)
                    .Set(x => x.Adapters, new JArray(Context.Adapters.Select(a => new JObject { ["Image"] = a.Name, ["Version"] = Context.AdapterVersions[a.Name], ["Built"] = Context.AdapterRefs[a.Name] != null, ["Refs"] = Context.AdapterRefs[a.Name] })))
                    .Set(x => x.Repositories, new JArray(Context.CodeRepositories))
                    .Set(x => x.Changes, Context.Changes).Set(x => x.ArtifactChanges, Context.ArtifactChanges)
                    .Set(x => x.Migrations, Context.MigrationsPlan)
                    .When(QB.Filter("And", QB.Condition("string", "Status", "Equal", "building"))),
                GetNextStage = result => OperationSucceed,
            };
        }

        /// <summary>
        /// Marks the operation succeeded, with a summary built from the project name and version.
        /// </summary>
        public CRUDUpdate<ServerOperationEntity> OperationSucceed()
        {
            return new CRUDUpdate<ServerOperationEntity>("Закрываем журнал успехом")
            {
                GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId).Set(x => x.Status, "succeeded").Set(x => x.Summary, $"{Context.Project.Name}-app {Context.Version} — образы и пакет в реестрах").Set(x => x.FinishedAt, DateTime.UtcNow),
                GetNextStage = result => { if (Context.Tasks?.Length > 0) { Context.TaskQueue = new JArray(Context.Tasks.Select(t => JObject.FromObject(new { t.Id, t.Status }))); return TaskReleaseNext; } return Success; },
            };
        }

        /// <summary>
        /// Both scripts route their errors here. The operation is marked failed without a summary,
        /// and the process ends in Failed.
        /// </summary>
        public CRUDUpdate<ServerOperationEntity> OperationFail()
        {
            return new CRUDUpdate<ServerOperationEntity>("Закрываем журнал неуспехом")
            {
                GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId).Set(x => x.Status, "failed").Set(x => x.FinishedAt, DateTime.UtcNow),
                GetNextStage = result => Failed,
            };
        }
        #region Серия выпуска (DevBuilding): задачи, статусы и зависимые

        public TransformDefinition TaskReleaseNext()
        {
            // Removes the first queued task on each pass. On an empty queue, First is null, so
            // CurrentTask becomes null and the process ends in Success. The queue shrinks by one
            // per loop, so each task is handled once.
            return new TransformDefinition("Следующая задача в in_release") { GetNextStage = () => { Context.CurrentTask = (JObject)Context.TaskQueue.First; Context.TaskQueue.First?.Remove(); return Context.CurrentTask != null ? TaskInRelease : Success; } };
        }

        public CRUDUpdate<IssueEntity> TaskInRelease()
        {
            // Reads the task Id as a long, sets the task status to in_release and links it to this
            // release.
            return new CRUDUpdate<IssueEntity>("Задача в релизе")
            { GetData = stage => CRUDPatch.Of<IssueEntity>((long)Context.CurrentTask["Id"]).Set(x => x.Status, "in_release").Set(x => x.ReleaseId, Context.ReleaseId), GetNextStage = result => TaskStatusFollow };
        }

        /// <summary>
        /// Whatever the sub-process returns, control goes back to TaskReleaseNext for the next
        /// task.
        /// </summary>
        public SubDefinition<HubCommonTasksStatusFollowInitObject, HubCommonTasksStatusFollowProcessResult> TaskStatusFollow()
        { return new SubDefinition<HubCommonTasksStatusFollowInitObject, HubCommonTasksStatusFollowProcessResult>("Журнал задачи и её части") { GetData = TaskStatusFollow, GetNextStage = result => TaskReleaseNext }; }

        //граница: зависимые у dynamic.tables не должны пересекать в
        //потребительский или служебный слой — иначе удаление таблицы
        //ломает то, что живёт дольше таблицы
        public CRUDQuery<ArtifactEntity> ArtifactsGet()
        {
            // The grouping key Project/Id merges rows for the same artifact found in several
            // dynamic layers. For example, p/Orders present in two layers yields one key and one
            // queue entry, whose TypeName is taken from Id. Violations is reset to empty before
            // the walk starts.
            return new CRUDQuery<ArtifactEntity>("Артефакты dynamic-слоёв")
            {
                GetData = stage => new CRUD.Core.Contract.CRUDQueryRequest { Filter = QB.Filter("And", QB.Condition("string[]", "Layer", "In", Context.DynamicLayers)) },
                GetNextStage = result => { var groups = result.Models.GroupBy(x => $"{x.Project}/{x.Id}").ToArray(); Context.DynamicNames = groups.Select(g => g.Key).ToArray(); Context.DynamicArtifacts = new JArray(groups.Select(g => JObject.FromObject(new { Project = g.First().Project, TypeName = g.First().Id }))); Context.Violations = new JArray(); return DependentsNext; },
            };
        }

        public TransformDefinition DependentsNext()
        {
            return new TransformDefinition("Следующий артефакт границы")
            {
                GetNextStage = () =>
                {
                    // Uses the same dequeue pattern as TaskReleaseNext. A null First ends the
                    // walk.
                    Context.CurrentArtifact = Context.DynamicArtifacts.First; Context.DynamicArtifacts.First?.Remove();
                    if (Context.CurrentArtifact != null) return DependentGet;
                    // All violations are joined with "; " into a single ReleaseLayerBoundary
                    // error. Its code and message are copied into Context for the Reject stage.
                    if (Context.Violations.Count > 0) { Error = SALError.Create("ReleaseLayerBoundary", $"Артефакты dynamic-слоёв имеют зависимых в релизных слоях: {string.Join("; ", Context.Violations.Select(v => (string)v))}"); Context.RejectCode = Error.Code; Context.RejectMessage = Error.Message; return Reject; }
                    return ReleaseRegister; //граница чиста
                }
            };
        }

        public CommandDefinition DependentGet()
        {
            // Asks for dependents of every dependency type for the current artifact.
            return new CommandDefinition("Зависимые артефакта", "Dynamic.GetDependents")
            {
                GetData = stage => new { Artifact = new { Project = (string)Context.CurrentArtifact["Project"], TypeName = (string)Context.CurrentArtifact["TypeName"] }, DependencyType = "All" },
                GetNextStage = () => { var dynamic = new HashSet<string>(Context.DynamicNames, StringComparer.OrdinalIgnoreCase); foreach (JObject edge in ((JArray)Result["Typed"]).Concat((JArray)Result["Logical"])) { var dependent = (string)edge["Project"] + "/" + (string)edge["TypeName"]; if (!dynamic.Contains(dependent)) Context.Violations.Add($"{(string)Context.CurrentArtifact["Project"]}/{(string)Context.CurrentArtifact["TypeName"]} <- {dependent}"); } return DependentsNext; },
            };
        }
        #endregion

    }
}
