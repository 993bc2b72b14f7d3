/*
 * Builds a release bundle from several layer repositories as a chain of stages, each of which runs
 * a bash script on the builder_main agent or calls a command. The stages run in this order:
 * CloneLayers, GenerateCsproj, BuildBundle, CollectLayers, WriteManifest, PackPush,
 * MigrationsPlan, WriteMigrations, then BuildImages, and any failure goes to OperationFail. The
 * stages share a job directory named by the first argument, and every script reads the same nine
 * leading BaseArgs before its own extra arguments. CloneLayers also parses marker lines from the
 * log tail into Context.LayerCommits, Context.Changes and Context.ArtifactChanges, which later
 * stages and callers read.
 */
using CRUD.Models.Layer;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    public partial class HubCommonReleasesBuild : BaseTypedProcess<HubCommonReleasesBuildInitObject, HubCommonReleasesBuildContext, HubCommonReleasesBuildProcessResult>, IProcessScript
    {
        public ScriptDefinition CloneLayers()
        {
            return new ScriptDefinition("Клонируем слои")
            {
                Script = @"set -euo pipefail
JOB=""$1""; BRANCH=""$2""
ROOT=""/var/lib/builder/jobs/$JOB""
rm -rf ""$ROOT""
mkdir -p ""$ROOT/src""
shift 9
# Клоны полные (не depth 1): гейту master и Changes нужна история.
# Из клонов в релиз едут MODELS/SOURCES/MIGRATIONS как в git и коммит слоя
: > ""$ROOT/changes.raw""
: > ""$ROOT/diff.raw""
SUMMARY=""""
while [ $# -ge 3 ]; do
    NAME=""$1""; REPO=""$2""; BASE=""$3""; shift 3
    AUTH=$(printf %s ""$REPO"" | sed ""s|https://|https://oauth2:${GIT_TOKEN}@|"")
    echo ""==> слой $NAME <- $REPO (ветка $BRANCH)""
    git clone --quiet --branch ""$BRANCH"" ""$AUTH"" ""$ROOT/clone_$NAME""
    # Гейт: ветка сборки обязана содержать прод (master)
    if ! git -C ""$ROOT/clone_$NAME"" merge-base --is-ancestor origin/master HEAD; then
        echo ""ГЕЙТ: ветка $BRANCH слоя $NAME не содержит master — сначала BackMerge master -> $BRANCH""
        exit 2
    fi
    HEAD_SHA=$(git -C ""$ROOT/clone_$NAME"" rev-parse HEAD)
    printf '%s' ""$HEAD_SHA"" > ""$ROOT/commit_$NAME""
    CNT=0
    if [ ""$BASE"" != ""-"" ]; then
        CNT=$(git -C ""$ROOT/clone_$NAME"" rev-list --count ""$BASE..HEAD"")
        git -C ""$ROOT/clone_$NAME"" log -n 30 --pretty=format:""$NAME%x1f%H%x1f%an%x1f%aI%x1f%s%x1e"" ""$BASE..HEAD"" >> ""$ROOT/changes.raw""
        # Состав изменений: файлы added/modified/deleted между релизами —
        # источник вкладки Changes (список слева; дифф по клику отдаёт GetDiff)
        git -C ""$ROOT/clone_$NAME"" diff --name-status ""$BASE..HEAD"" | sed ""s/^/$NAME\t/"" >> ""$ROOT/diff.raw""
    fi
    if [ -d ""$ROOT/clone_$NAME/SOURCES"" ]; then
        mkdir -p ""$ROOT/src/$NAME""
        cp -r ""$ROOT/clone_$NAME/SOURCES/."" ""$ROOT/src/$NAME/""
    fi
    echo ""    файлов: $(find ""$ROOT/src/$NAME"" -name '*.cs' 2>/dev/null | wc -l), коммит $(echo ""$HEAD_SHA"" | cut -c1-8), новых коммитов: $CNT""
    SUMMARY=""$SUMMARY COMMIT:$NAME:$HEAD_SHA:$CNT""
done
# Маркеры — последними строками, коммиты слоёв одной: LogTail отдаёт хвост
echo ""COMMITS$SUMMARY""
echo ""CHANGES_B64=$(base64 -w0 ""$ROOT/changes.raw"")""
echo ""DIFF_B64=$(base64 -w0 ""$ROOT/diff.raw"")""",
                GetData = (stage) =>
                {
                    // The script does `shift 9` and then reads name/repo/base triples, so BaseArgs
                    // must hold exactly nine values for the triples to line up.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = "builder_main";
                    // Each layer adds three arguments: name, repo URL, and the previous release
                    // commit. "-" stands for a missing previous commit, so the script skips the
                    // commit count, log and diff for that layer and reports 0 new commits.
                    var args = Context.BaseArgs
                        .Concat(Context.Layers.SelectMany(l => new[] { l.Name, l.Repo, ((string)Context.PrevCommits[l.Name]) ?? "-" }));
                    return new
                    {
                        Args = args.ToArray(),
                        SecretNames = new[] { "GIT_TOKEN" },
                        Token = Context.LogName,
                        Command = "CloneLayers",
                        Timeout = "00:05:00"
                    };
                },
                GetNextStage = () =>
                {
                    // These fields are rebuilt from scratch, so repeating the stage replaces the
                    // earlier results instead of adding to them.
                    Context.LayerCommits = new Newtonsoft.Json.Linq.JObject();
                    Context.Changes = new Newtonsoft.Json.Linq.JArray();
                    const string marker = "CHANGES_B64=";
                    const string diffMarker = "DIFF_B64=";
                    var diffFiles = new Newtonsoft.Json.Linq.JArray();
                    // The script prints all layer commits on a single "COMMITS COMMIT:a:sha:n
                    // COMMIT:b:sha:n" line, and splitting it on spaces turns each token into its
                    // own "COMMIT:" entry. The COMMITS line comes before CHANGES_B64, so the
                    // overflow notes below are added ahead of the commit records.
                    foreach (var line in ((string)Result["LogTail"]).Split('\n').SelectMany(l => l.StartsWith("COMMITS ") ? l.Split(' ') : new[] { l }))
                    {
                        if (line.StartsWith("COMMIT:"))
                        {
                            // For example, "COMMIT:core:ab12…:45" gives layer "core" and head
                            // "ab12…". Because 45 is above the 30 commits that `git log -n 30`
                            // returns, a placeholder row records the real total.
                            var p = line.Split(':');
                            var count = int.Parse(p[3]);
                            Context.LayerCommits[p[1]] = p[2];
                            if (count > 30)
                                Context.Changes.Add(Newtonsoft.Json.Linq.JObject.FromObject(new { Layer = p[1], Sha = "", Author = "", Date = "", Subject = $"… всего {count} коммитов, показаны последние 30" }));
                        }
                        if (line.StartsWith(marker) && line.Length > marker.Length)
                        {
                            // base64 -w0 writes the data on one line, so a single log line holds
                            // the whole changes.raw file.
                            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(marker.Length).Trim()));
                            // The record separator 0x1e and the field separator 0x1f match %x1e
                            // and %x1f in the git log format. git log puts a newline between
                            // commits, so every record after the first starts with "\n", and Trim
                            // on the layer field removes it.
                            foreach (var rec in decoded.Split('\u001e'))
                            {
                                if (string.IsNullOrWhiteSpace(rec))
                                    continue;
                                var f = rec.Split('\u001f');
                                Context.Changes.Add(Newtonsoft.Json.Linq.JObject.FromObject(new { Layer = f[0].Trim(), Sha = f[1], Author = f[2], Date = f[3], Subject = f[4] }));
                            }
                        }
                        if (line.StartsWith(diffMarker) && line.Length > diffMarker.Length)
                        {
                            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(diffMarker.Length).Trim()));
                            foreach (var entry in decoded.Split('\n'))
                            {
                                if (string.IsNullOrWhiteSpace(entry))
                                    continue;
                                // Each line reads "layer\tstatus\tpath", where the layer prefix
                                // comes from sed. Renames have a score in the status (for example
                                // R100) and list both old and new paths, so index 3 holds the new
                                // path.
                                var f = entry.Split('\t');
                                var layer = f[0].Trim();
                                var status = f[1].Trim();
                                var path = f[status.StartsWith("R") ? 3 : 2].Trim();
                                // The status is matched by its first letter only. A, D and R map
                                // to their own names, and every other status, including M, becomes
                                // "modified".
                                var change = status.StartsWith("A") ? "added"
                                    : status.StartsWith("D") ? "deleted"
                                    : status.StartsWith("R") ? "renamed"
                                    : "modified";
                                var parts = path.Split('/');
                                // A path counts as an artifact when its second segment is one of
                                // the four kind folders. For example, "MODELS/CRUD/Order.json"
                                // gives Kind "CRUD" and Artifact "Order".
                                var isArtifact = parts.Length >= 3 && (parts[1] == "ELTATIX" || parts[1] == "CRUD" || parts[1] == "FPH" || parts[1] == "BPH");
                                var fileName = parts[parts.Length - 1];
                                // dot > 0 rules out both names without an extension and names that
                                // start with a dot such as ".gitignore", and those give an empty
                                // Artifact.
                                var dot = fileName.LastIndexOf('.');
                                diffFiles.Add(Newtonsoft.Json.Linq.JObject.FromObject(new
                                {
                                    Layer = layer,
                                    Path = path,
                                    Change = change,
                                    Kind = isArtifact ? parts[1] : "",
                                    Artifact = isArtifact && dot > 0 ? fileName.Substring(0, dot) : ""
                                }));
                            }
                        }
                    }
                    // Only layers with at least one changed file are listed. Each one pairs the
                    // previous release commit with the new head commit, so a layer whose previous
                    // commit was "-" never appears here.
                    Context.ArtifactChanges = new Newtonsoft.Json.Linq.JArray(Context.Layers
                        .Where(l => diffFiles.OfType<Newtonsoft.Json.Linq.JObject>().Any(f => (string)f["Layer"] == l.Name))
                        .Select(l => Newtonsoft.Json.Linq.JObject.FromObject(new
                        {
                            Layer = l.Name,
                            FromCommit = (string)Context.PrevCommits[l.Name],
                            ToCommit = (string)Context.LayerCommits[l.Name],
                            Files = new Newtonsoft.Json.Linq.JArray(diffFiles.OfType<Newtonsoft.Json.Linq.JObject>().Where(f => (string)f["Layer"] == l.Name))
                        })));
                    return GenerateCsproj;
                },
                GetNextErrorStage = () => OperationFail
            };
        }

        public ScriptDefinition GenerateCsproj()
        {
            return new ScriptDefinition("Генерируем проект бандла")
            {
                Script = @"set -euo pipefail
JOB=""$1""; VERSION=""$3""; SDKVER=""$4""; PROJECT=""$5""
ROOT=""/var/lib/builder/jobs/$JOB""
cat > ""$ROOT/bundle.csproj"" <<EOF
<Project Sdk=""Microsoft.NET.Sdk"">
  <PropertyGroup>
    <TargetFramework>net8.0</TargetFramework>
    <AssemblyName>$PROJECT-app</AssemblyName>
    <PackageId>$PROJECT-app</PackageId>
    <Version>$VERSION</Version>
    <Nullable>disable</Nullable>
    <ImplicitUsings>enable</ImplicitUsings>
  </PropertyGroup>
  <ItemGroup>
    <Compile Remove=""**/*.cs"" />
    <Compile Include=""src/**/*.cs"" />
  </ItemGroup>
  <ItemGroup>
    <PackageReference Include=""ELTATIX.Common"" Version=""$SDKVER"" />
    <PackageReference Include=""CRUD.Core"" Version=""$SDKVER"" />
    <PackageReference Include=""ProcessHandler.Core"" Version=""$SDKVER"" />
  </ItemGroup>
</Project>
EOF
cat > ""$ROOT/nuget.config"" <<'EOF'
<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <packageSources>
    <add key=""galrarel"" value=""https://nuget.galrarel.example/v3/index.json"" />
    <add key=""nuget.org"" value=""https://api.nuget.org/v3/index.json"" />
  </packageSources>
</configuration>
EOF
echo ""bundle.csproj: $PROJECT-app $VERSION (SDK $SDKVER)""",
                GetData = (stage) =>
                {
                    // No layer triples are passed here because the script reads only arguments 1
                    // and 3–5.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = "builder_main";
                    return new
                    {
                        Args = Context.BaseArgs,
                        Token = Context.LogName,
                        Command = "GenerateCsproj"
                    };
                },
                GetNextStage = () => BuildBundle,
                GetNextErrorStage = () => OperationFail

            };
        }

        /// <summary>
        /// dotnet publish runs inside the container under /work/jobs/$JOB, while the clean-up that
        /// follows uses /var/lib/builder/jobs/$JOB on the agent. The salbuilder_jobs volume must
        /// expose the same job folder at both paths for the rm to find the published output. The
        /// NuGet cache volume keeps restored packages between jobs.
        /// </summary>
        public ScriptDefinition BuildBundle()
        {
            return new ScriptDefinition("Компилируем бандл")
            {
                Script = @"set -euo pipefail
JOB=""$1""
# Сборка в одноразовом SDK-контейнере: изоляция и версия SDK —
# параметры, образ агента не участвует. Тома: джобы + кеш NuGet
docker run --rm \
    -v salbuilder_jobs:/work \
    -v salbuilder_nuget_cache:/nuget \
    -e NUGET_PACKAGES=/nuget \
    mcr.microsoft.com/dotnet/sdk:8.0 \
    dotnet publish ""/work/jobs/$JOB/bundle.csproj"" -c Release --nologo -o ""/work/jobs/$JOB/out""
# Чистим только то, что несёт ЛЮБОЙ хост — сборки единственного ядра SAL.* (бандл один на 4 сервиса
# с разным составом): SDK-сборки остаются — резолвер хоста отдаст
# свою при наличии, а при отсутствии возьмёт эту копию
ROOT=""/var/lib/builder/jobs/$JOB""
rm -f ""$ROOT""/out/SAL.*.dll ""$ROOT""/out/Newtonsoft.Json.dll
echo ""бандл собран: $(ls ""$ROOT""/out/*.dll | wc -l) DLL после чистки ядра""",
                GetData = (stage) =>
                {
                    // The 10-minute timeout covers the restore and publish run in the container.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = "builder_main";
                    return new
                    {
                        Args = Context.BaseArgs,
                        Token = Context.LogName,
                        Command = "BuildBundle",
                        Timeout = "00:10:00"
                    };
                },
                GetNextStage = () => CollectLayers,
                GetNextErrorStage = () => OperationFail

            };
        }

        /// <summary>
        /// The script runs after BuildBundle because publish -o out could overwrite files already
        /// in out. Each clone is deleted once its MODELS, SOURCES and MIGRATIONS folders are
        /// copied, so no later stage can read a clone, and WriteManifest reads only the
        /// commit_$NAME files.
        /// </summary>
        public ScriptDefinition CollectLayers()
        {
            return new ScriptDefinition("Каталог артефактов в бандл")
            {
                Script = @"set -euo pipefail
JOB=""$1""
ROOT=""/var/lib/builder/jobs/$JOB""
# Файлы слоёв как в git — каталог артефактов sealed-контура: MODELS (вход
# компиляции: WebProcess, конфиги моделей и обработчиков), SOURCES (код),
# MIGRATIONS (state-based миграции). Копируем ПОСЛЕ publish — чтобы -o out
# ничего не затёр
shift 9
while [ $# -ge 3 ]; do
    NAME=""$1""; shift 3
    DEST=""$ROOT/out/layers/$NAME""
    mkdir -p ""$DEST""
    for PART in MODELS SOURCES MIGRATIONS; do
        [ -d ""$ROOT/clone_$NAME/$PART"" ] && cp -r ""$ROOT/clone_$NAME/$PART"" ""$DEST/$PART""
    done
    echo ""слой $NAME: $(find ""$DEST"" -type f | wc -l) файлов""
    rm -rf ""$ROOT/clone_$NAME""
done
echo ""каталог артефактов собран""",
                GetData = (stage) =>
                {
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = "builder_main";
                    // The triples repeat CloneLayers so that `shift 9` and the groups of three
                    // line up. The script uses only the name and skips repo and base.
                    return new
                    {
                        Args = Context.BaseArgs.Concat(Context.Layers.SelectMany(l => new[]
                        {
                            l.Name,
                            l.Repo,
                            ((string)Context.PrevCommits[l.Name]) ?? "-"
                        })).ToArray(),
                        Token = Context.LogName,
                        Command = "CollectLayers"
                    };
                },
                GetNextStage = () => WriteManifest,
                GetNextErrorStage = () => OperationFail

            };
        }

        /// <summary>
        /// manifest.json is written with printf and string joins, not with a JSON tool. Adapters
        /// goes in raw as argument 10 and must already be valid JSON. Layer Name, Repo and Commit
        /// are inserted between quotes as they are, so they must not contain quotes. Commit comes
        /// from the commit_$NAME file written by CloneLayers, which means that stage must have
        /// succeeded for every layer.
        /// </summary>
        public ScriptDefinition WriteManifest()
        {
            return new ScriptDefinition("Манифест релиза")
            {
                Script = @"set -euo pipefail
JOB=""$1""; BRANCH=""$2""; VERSION=""$3""; SDKVER=""$4""; PROJECT=""$5""
COREWFM=""$6""; COREPH=""$8""; COREDYN=""$9""
ROOT=""/var/lib/builder/jobs/$JOB""
shift 9
# Версии адаптеров релиза (#31) — JSON одним аргументом
ADAPTERS=""$1""; shift 1
# Паспорт релиза: из чего собран (ветка, коммит каждого слоя, версии ядра).
# Sealed-прораб берёт отсюда ветку контура и версию; список артефактов
# не хранится — его даёт обход layers/*/MODELS по конвенции путей
LAYERS=""""
while [ $# -ge 3 ]; do
    NAME=""$1""; REPO=""$2""; shift 3
    COMMIT=$(cat ""$ROOT/commit_$NAME"")
    [ -n ""$LAYERS"" ] && LAYERS=""$LAYERS,""
    LAYERS=""$LAYERS{\""Name\"":\""$NAME\"",\""Repo\"":\""$REPO\"",\""Commit\"":\""$COMMIT\""}""
done
BUILT=$(date -u +%Y-%m-%dT%H:%M:%SZ)
printf '{""Project"":""%s"",""Version"":""%s"",""Branch"":""%s"",""BuiltAt"":""%s"",""Core"":{""Eltatix"":""%s"",""Ph"":""%s"",""Dynamic"":""%s"",""Sdk"":""%s""},""Adapters"":%s,""Layers"":[%s]}\n' \
    ""$PROJECT"" ""$VERSION"" ""$BRANCH"" ""$BUILT"" ""$COREWFM"" ""$COREPH"" ""$COREDYN"" ""$SDKVER"" ""$ADAPTERS"" ""$LAYERS"" > ""$ROOT/out/manifest.json""
echo ""manifest.json: $PROJECT $VERSION ($BRANCH), ядро eltatix $COREWFM / ph $COREPH / прораб $COREDYN""",
                GetData = (stage) =>
                {
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = "builder_main";
                    // Every adapter must have an entry in Context.AdapterVersions under its Name,
                    // or the lookup fails. Formatting.None keeps the JSON in a single argument
                    // with no newlines.
                    var adapters = new Newtonsoft.Json.Linq.JArray(Context.Adapters.Select(a => new Newtonsoft.Json.Linq.JObject
                    {
                        ["Image"] = a.Name,
                        ["Version"] = Context.AdapterVersions[a.Name]
                    }));
                    // The adapters JSON goes right after the nine base arguments, and the script
                    // reads it with the first shift 1, before the layer triples.
                    return new
                    {
                        Args = Context.BaseArgs
                            .Concat(new[] { adapters.ToString(Newtonsoft.Json.Formatting.None) })
                            .Concat(Context.Layers.SelectMany(l => new[]
                            {
                                l.Name,
                                l.Repo,
                                ((string)Context.PrevCommits[l.Name]) ?? "-"
                            })).ToArray(),
                        Token = Context.LogName,
                        Command = "WriteManifest"
                    };
                },
                GetNextStage = () => PackPush,
                GetNextErrorStage = () => OperationFail

            };
        }

        /// <summary>
        /// --no-build packs the output of the earlier BuildBundle publish, so the job's obj/bin
        /// folders must still exist. --skip-duplicate keeps a second push of the same version from
        /// failing the stage. \$NUGET_PUSH is escaped so the outer script passes it on as text and
        /// the inner sh reads it from the -e variable passed to the container.
        /// </summary>
        public ScriptDefinition PackPush()
        {
            return new ScriptDefinition("Пакуем и публикуем nupkg")
            {
                Script = @"set -euo pipefail
JOB=""$1""
docker run --rm \
    -v salbuilder_jobs:/work \
    -v salbuilder_nuget_cache:/nuget \
    -e NUGET_PACKAGES=/nuget \
    -e NUGET_PUSH=""$NUGET_PUSH"" \
    mcr.microsoft.com/dotnet/sdk:8.0 \
    sh -c ""dotnet pack /work/jobs/$JOB/bundle.csproj -c Release --no-build --nologo -o /work/jobs/$JOB/nupkg \
           && dotnet nuget push -s https://nuget.galrarel.example/v3/index.json -k \""\$NUGET_PUSH\"" --skip-duplicate /work/jobs/$JOB/nupkg/*.nupkg""
echo ""nupkg опубликован""",
                GetData = (stage) =>
                {
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = "builder_main";
                    return new
                    {
                        Args = Context.BaseArgs,
                        SecretNames = new[] { "NUGET_PUSH" },
                        Token = Context.LogName,
                        Command = "PackPush",
                        Timeout = "00:05:00"
                    };
                },
                GetNextStage = () => MigrationsPlan,
                GetNextErrorStage = () => OperationFail

            };
        }

        /// <summary>
        /// План миграций от предыдущего релиза (rel-запись Dynamic.Release):
        /// одна JSON-строка, кладётся в бандл единственным файлом.
        /// </summary>
        public CommandDefinition MigrationsPlan()
        {
            // Project gets the "-app" suffix so it matches the PackageId that GenerateCsproj
            // writes. The command's result must be a JSON object, because it is cast to JObject
            // and saved for WriteMigrations.
            return new CommandDefinition("План миграций: диф релизов", "Dynamic.Release.MigrationsPlan")
            {
                GetData = stage => new
                {
                    Project = Context.Project.Name + "-app",
                    Version = (string)Context.Version,
                    PrevVersion = (string)Context.PrevVersion,
                    NugetUrl = "https://nuget.galrarel.example/v3"
                },
                GetNextStage = () =>
                {
                    Context.MigrationsPlan = (Newtonsoft.Json.Linq.JObject)Result;
                    return WriteMigrations;
                },
                GetNextErrorStage = () => OperationFail
            };
        }

        /// <summary>
        /// ${@: -1} takes the last argument, which GetData makes the serialized plan, placed after
        /// the nine base arguments. printf '%s' writes it as it is, with no trailing newline.
        /// </summary>
        public ScriptDefinition WriteMigrations()
        {
            return new ScriptDefinition("План миграций в бандл")
            {
                Script = @"set -euo pipefail
JOB=""$1""
ROOT=""/var/lib/builder/jobs/$JOB""
PLAN=""${@: -1}""
mkdir -p ""$ROOT/out/migrations""
printf '%s' ""$PLAN"" > ""$ROOT/out/migrations/plan.json""
echo ""план миграций записан: $(wc -c < ""$ROOT/out/migrations/plan.json"") байт""",
                GetData = (stage) =>
                {
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = "builder_main";
                    // Formatting.None keeps the plan in a single line so it fits in one argument.
                    var plan = ((Newtonsoft.Json.Linq.JToken)Context.MigrationsPlan).ToString(Newtonsoft.Json.Formatting.None);
                    // The limit is checked against the string Length before the command is sent,
                    // so a plan that is too large fails the stage here instead of on the agent.
                    // For example, a plan of 150000 characters throws.
                    if (plan.Length > 120000)
                        throw new InvalidOperationException($"План миграций {plan.Length} байт — больше предела аргумента агента");
                    return new
                    {
                        Args = Context.BaseArgs.Concat(new[] { plan }).ToArray(),
                        Token = Context.LogName,
                        Command = "WriteMigrations",
                        Timeout = "00:02:00"
                    };
                },
                GetNextStage = () => BuildImages,
                GetNextErrorStage = () => OperationFail
            };
        }
    }
}
