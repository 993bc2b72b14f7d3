/*
 * Builds a per-project summary of artifact states by running four chained stages: Start, then
 * ArtifactsGet, then PhConfigsGet, then PrepareData, ending in Success. Each CRUD stage copies its
 * Result["Models"] into Context before naming the next stage, so PrepareData can rely on both
 * Context.Artifacts and Context.PhConfigs being filled. An artifact name may have a git row and a
 * draft row, and its status comes from comparing the two. FPH and BPH config rows, plus
 * sub-process links between ELTATIX processes, are attached to the matching process entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Text.Json;
using ELTATIX.Common.Definitions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using System.Diagnostics;

namespace ELTATIX.Sources.PROCESS
{
    [ProcessAttribute("System.Artifacts.GetStates")]
    public class SystemArtifactsGetStates : BaseTypedProcess<SystemArtifactsGetStatesInitObject, SystemArtifactsGetStatesContext, SystemArtifactsGetStatesProcessResult>, IProcessScript
    {
        public SystemArtifactsGetStates(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override String Layer { get { return "system"; } }

        /// <summary>
        /// The entry stage only hands control to ArtifactsGet.
        /// </summary>
        public StartDefinition Start()
        {
            var Start = new StartDefinition("Start")
            {
                GetNextStage = () => ArtifactsGet
            };
            return Start;
        }

        /// <summary>
        /// Wraps the process-level Error in a failed result.
        /// </summary>
        public EndDefinition Failed() => new EndDefinition("Failed")
        {
            GetData = (stage) => FailedResult(Error)
        };

        /// <summary>
        /// Returns the Projects array that PrepareData stored in Context.
        /// </summary>
        public EndDefinition Success() => new EndDefinition("Success")
        {
            GetData = (stage) => SuccessResult(new { Projects = this.Context.Projects })
        };

        public TransformDefinition PrepareData() => new TransformDefinition("Подготовка данных")
        {
            GetNextStage = () =>
            {
                var search = InitObject.Search;
                // One config per Project and type_name pair, preferring the draft row's
                // Source_Data over the first row found; groups whose Source_Data is not a JSON
                // object are dropped.
                var phConfigsList = Context.PhConfigs.OfType<JObject>()
                    .GroupBy(a => new { Project = (string)a["Project"], Name = (string)a["type_name"] })
                    .Select(g => new
                        {
                            g.Key.Project,
                            g.Key.Name,
                            Config = ((g.FirstOrDefault(a => (string)a["Origin"] == "draft") ?? g.First())["Source_Data"]) as JObject
                        })
                    .Where(x => x.Config != null)
                    .ToArray();
                // Keys are ProcessName with the dots removed, so "A.B" becomes "AB" and can match
                // an artifact type_name below; a missing ProcessName becomes the "" key. A value
                // entry is null when the config has no Method.
                var fphByProcess = phConfigsList
                    .Where(x => x.Project == "FPH")
                    .GroupBy(x => ((string)x.Config["ProcessName"] ?? "").Replace(".", ""))
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(x => (string)x.Config["Method"]).ToArray()
                    );
                // Same indexing as for FPH, but the collected value is CommandName.
                var bphByProcess = phConfigsList
                    .Where(x => x.Project == "BPH")
                    .GroupBy(x => ((string)x.Config["ProcessName"] ?? "").Replace(".", ""))
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(x => (string)x.Config["CommandName"]).ToArray()
                    );
                // Maps "Project/Name" to the raw ProcessName, dots kept, for every config that
                // survived the filter above.
                var phProcessNames = phConfigsList
                    .ToDictionary(
                        x => $"{x.Project}/{x.Name}",
                        x => (string)x.Config["ProcessName"]
                    );
                // Reverse dependency index: each ELTATIX PROCESS artifact lists its subs, and each
                // sub's ProcessTypeName maps to the parents that use it. A missing subs array adds
                // nothing. Distinct collapses the duplicate parent that git and draft rows of the
                // same process would add.
                var usedBy = Context.Artifacts.OfType<JObject>()
                    .Where(a => (string)a["Project"] == "ELTATIX" && (string)a["Category"] == "PROCESS")
                    .SelectMany(a => ((((a["Logical_Dependencies"] as JObject)?["subs"] as JArray)?.OfType<JObject>()) ?? Enumerable.Empty<JObject>())
                        .Select(s => new { Parent = (string)a["type_name"], Sub = (string)s["ProcessTypeName"] })
                    )
                    .Where(x => !string.IsNullOrEmpty(x.Sub))
                    .GroupBy(x => x.Sub)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(x => x.Parent).Distinct().ToArray()
                    );
                // The search is a case-insensitive substring match on type_name, and a blank
                // search keeps everything. Status is chosen in order: "broken" if any row has
                // non-null Compile_Errors; else "draft-only" with no git row; else "git" with no
                // draft row. Otherwise the rows are "synced" when their Content_Sha256 values
                // match ignoring case, else "modified". For example, git "AB12" and draft "ab12"
                // give "synced". Layer and Errors prefer the draft row, and Layer falls back to
                // "". Fph, Bph and UsedBy are filled only for ELTATIX PROCESS items. Projects are
                // sorted by name, and items within a project by Category, then Name.
                var projects = Context.Artifacts.OfType<JObject>()
                    .Where(a => string.IsNullOrWhiteSpace(search) || ((string)a["type_name"] ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(a => new
                    {
                        Project = (string)a["Project"],
                        Name = (string)a["type_name"]
                    })
                    .Select(g => new
                    {
                        g.Key.Project,
                        g.Key.Name,
                        Category = (string)g.First()["Category"],
                        Branch = (string)g.First()["Branch"],
                        Layer = (string)(g.FirstOrDefault(a => (string)a["Origin"] == "draft") ?? g.FirstOrDefault(a => (string)a["Origin"] == "git"))?["Layer"] ?? "",
                        HasGit = g.Any(a => (string)a["Origin"] == "git"),
                        HasDraft = g.Any(a => (string)a["Origin"] == "draft"),
                        Status = g.Any(a => a["Compile_Errors"] != null && a["Compile_Errors"].Type != Newtonsoft.Json.Linq.JTokenType.Null) ? "broken" :
                             (g.FirstOrDefault(a => (string)a["Origin"] == "git") == null) ? "draft-only" :
                             (g.FirstOrDefault(a => (string)a["Origin"] == "draft") == null) ? "git" :
                             string.Equals(
                                 g.FirstOrDefault(a => (string)a["Origin"] == "git")?["Content_Sha256"]?.ToString(),
                                 g.FirstOrDefault(a => (string)a["Origin"] == "draft")?["Content_Sha256"]?.ToString(),
                                 StringComparison.OrdinalIgnoreCase
                             ) ? "synced" : "modified",
                        LastModified = g.FirstOrDefault(a => (string)a["Origin"] == "git")?["Modify_Timestamp"],
                        DraftModified = g.FirstOrDefault(a => (string)a["Origin"] == "draft")?["Modify_Timestamp"],
                        Errors = new[]
                                 {
                                     g.FirstOrDefault(a => (string)a["Origin"] == "draft")?["Compile_Errors"],
                                     g.FirstOrDefault(a => (string)a["Origin"] == "git")?["Compile_Errors"]
                                 }.FirstOrDefault(e => e != null && e.Type != Newtonsoft.Json.Linq.JTokenType.Null),
                        Fph = g.Key.Project == "ELTATIX" && (string)g.First()["Category"] == "PROCESS"
                                    ? fphByProcess.GetValueOrDefault(g.Key.Name)
                                    : null,
                        Bph = g.Key.Project == "ELTATIX" && (string)g.First()["Category"] == "PROCESS"
                                    ? bphByProcess.GetValueOrDefault(g.Key.Name)
                                    : null,
                        UsedBy = g.Key.Project == "ELTATIX" && (string)g.First()["Category"] == "PROCESS" ? usedBy.GetValueOrDefault(g.Key.Name) : null,
                        PhProcessName = phProcessNames.GetValueOrDefault($"{g.Key.Project}/{g.Key.Name}")
                    })
                    .ToArray()
                    .GroupBy(x => x.Project)
                    .OrderBy(g => g.Key)
                    .Select(g => JObject.FromObject(new
                    {
                        Project = g.Key,
                        Count = g.Count(),
                        Items = g.OrderBy(x => x.Category).ThenBy(x => x.Name).ToArray()
                    }))
                ;
                // Success reads this value, so it must be set before returning Success.
                Context.Projects = JArray.FromObject(projects);
                return Success;
            }
        };

        /// <summary>
        /// Loads the artifact rows that PrepareData summarizes. The Select list is limited to the
        /// fields PrepareData reads.
        /// </summary>
        public CRUDDefinition ArtifactsGet() => new CRUDDefinition("Читаем артефакты", "Artifact", "QueryFilter")
        {
            GetData = (stage) =>
            {
                // Project and Category each add an equality condition only when non-blank, so
                // either filter can be omitted independently.
                var conditions = new List<object>();

                if (!String.IsNullOrWhiteSpace(InitObject.Project))
                {
                    conditions.Add(QB.Condition("string", "Project", "Equal", InitObject.Project));
                }

                if (!String.IsNullOrWhiteSpace(InitObject.Category))
                {
                    conditions.Add(QB.Condition("string", "Category", "Equal", InitObject.Category));
                }

                return new
                {
                    Filter = QB.Filter("And", conditions.ToArray()),
                    Count = 100000,
                    Select = new[]
                    {
                        "type_name",
                        "Project",
                        "Category",
                        "Branch",
                        "Origin",
                        "Content_Sha256",
                        "Compile_Errors",
                        "Modify_Timestamp",
                        "Logical_Dependencies",
                        "Layer",
                    }
                };
            },
            GetNextStage = () =>
            {
                // Next comes the PH config query. Both results must be in Context before
                // PrepareData runs.
                Context.Artifacts = (JArray)Result["Models"];
                return PhConfigsGet;
            }
        };

        // Читаем конфиги фоновых и периодических процессов из dbtable.Artifact.
        // Keying: FPH and BPH are both indexed by Source_Data.ProcessName.
        public CRUDDefinition PhConfigsGet() => new CRUDDefinition("Читаем конфиги методов", "Artifact", "QueryFilter")
        {
            GetData = (stage) => new
            {
                Filter = QB.Filter("Or",
                    QB.Condition("string", "Project", "Equal", "FPH"),
                    QB.Condition("string", "Project", "Equal", "BPH")),
                Count = 100000,
                Select = new[] { "type_name", "Project", "Origin", "Source_Data" }
            },
            GetNextStage = () =>
            {
                // Stores the FPH and BPH rows that PrepareData indexes, then moves on to the
                // in-memory merge.
                Context.PhConfigs = (JArray)Result["Models"];
                return PrepareData;
            }
        };
    }
}
