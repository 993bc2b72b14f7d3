/*
 * Gathers every process model, marks whether each has a front handler, a back handler and a
 * permission, groups the models into a catalog tree by their dotted names, assigns a colour to
 * each action name, and maps types to layers. The stages run as one fixed chain: Start,
 * ProcessModelGetAll, FPHGetAll, BPHGetAll, PermissionGetAll, PrepareData, CreateProcessTree,
 * GenerateColors, ArtifactLayersGet, Success. Each stage names the next one in GetNextStage. All
 * of them share state through Context. The three fetch stages must run before PrepareData, which
 * reads their lists, and Success returns the four Context fields built along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Artifact;
using CRUD.Models.BackProcessHandler;
using CRUD.Models.FrontProcessHandler;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Models;
using ELTATIX.Script.Helpers;
using ELTATIX.Sources.MODEL;

namespace ELTATIX.Sources.PROCESS;

[Process("System.WFM.Process.GetTree")]
public class SystemWFMProcessGetTree : BaseTypedProcess<SystemWFMProcessGetTreeInitObject, SystemWFMProcessGetTreeContext, SystemWFMProcessGetTreeProcessResult>, IProcessScript
{
    public SystemWFMProcessGetTree(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session)
        : base(initObject, session) { }

    public override string Layer => "system";

    public StartDefinition Start()
    {
        var stage = new StartDefinition("Start");
        {
            // The chain has no branching at its entry, so fetching the process models is always
            // the first real step.
            stage.GetNextStage = () => ProcessModelGetAll;
        };

        return stage;
    }

    public EndDefinition Failed()
    {
        var stage = new EndDefinition("Failed");
        {
            // Failed packs whatever is currently in Error into a failed result. No stage in this
            // class names Failed as its next stage.
            stage.GetData = stage => FailedResult(Error);
        };

        return stage;
    }

    public EndDefinition Success()
    {
        var stage = new EndDefinition("Success");
        {
            // Each of these four Context fields is filled by an earlier stage, so Success must
            // stay at the end of the chain or it would return unset values.
            stage.GetData = stage =>
                SuccessResult(new SystemWFMProcessGetTreeProcessResult
                {
                    Catalogs = Context.Catalogs,
                    ProcessModels = Context.ProcessModels,
                    ActionColors = Context.ActionColors,
                    LayersByType = Context.LayersByType
                });
        };

        return stage;
    }

    public CommandDefinition ProcessModelGetAll()
    {
        var stage = new CommandDefinition("Получаем все ProcessModel", "WFM.Back.ProcessAssembly.GetModels");
        {
            // The command needs no parameters, so an empty anonymous object is sent.
            stage.GetData = stage => { return new { }; };
            stage.GetNextStage = () =>
            {
                // ProcessModels read here is the list that PrepareData, CreateProcessTree and
                // GenerateColors all work on.
                Context.ProcessModels = Result["Models"].ToObject<ProcessView[]>();
                return FPHGetAll;
            };
        };

        return stage;
    }

    public CRUDGetAll<FrontProcessHandlerEntity> FPHGetAll()
    {
        var stage = new CRUDGetAll<FrontProcessHandlerEntity>("Получение всех Front методов");
        {
            stage.GetData = stage => new CRUDGetAllRequest();
            stage.GetNextStage = result =>
            {
                // Only the ProcessName of these front handler entities is used later, as a lookup
                // key in PrepareData.
                Context.FPHList = result.Models;
                return BPHGetAll;
            };
        };

        return stage;
    }

    public CRUDGetAll<BackProcessHandlerEntity> BPHGetAll()
    {
        var stage = new CRUDGetAll<BackProcessHandlerEntity>("Получение всех Back методов");
        {
            stage.GetData = stage => new CRUDGetAllRequest();
            stage.GetNextStage = result =>
            {
                // Like the front list, only ProcessName is used later, as a lookup key.
                Context.BPHList = result.Models;
                return PermissionGetAll;
            };
        };

        return stage;
    }

    public CommandDefinition PermissionGetAll()
    {
        var stage = new CommandDefinition("Получение всех Permissions", "Auth.Permission.GetTree");
        {
            stage.GetData = stage => { return new { }; };
            stage.GetNextStage = () =>
            {
                // The explicit cast throws if the "Permissions" token is not a JSON array.
                Context.PermissionList = (Newtonsoft.Json.Linq.JArray) Result["Permissions"];
                return PrepareData;
            };
        };

        return stage;
    }

    public TransformDefinition PrepareData()
    {
        var stage = new TransformDefinition("Подготовка данных");
        {
            stage.GetNextStage = () =>
            {
                // Building hash sets makes each later membership test constant-time and collapses
                // duplicate names. Matching is exact and case-sensitive, because strings use the
                // default comparer.
                var frontJs = Context.FPHList.Select(x => x.ProcessName).ToHashSet();
                var backJs = Context.BPHList.Select(x => x.ProcessName).ToHashSet();
                var permissions = Context.PermissionList.Select(x => x.Value<string>("StrId")).ToHashSet();

                var processModels = Context.ProcessModels;

                // The flags are set on the model objects themselves, so the tree built next shares
                // these same flagged instances.
                foreach (var processModel in processModels)
                {
                    processModel.Front = frontJs.Contains(processModel.Name);
                    processModel.Back = backJs.Contains(processModel.Name);
                    processModel.Permission = permissions.Contains(processModel.Name);
                }

                Context.ProcessModels = processModels;

                return CreateProcessTree;
            };
        };

        return stage;
    }

    public TransformDefinition CreateProcessTree()
    {
        var stage = new TransformDefinition("Создаем дерево каталогов");
        {
            stage.GetNextStage = () =>
            {
                var processModels = Context.ProcessModels;

                var catalogs = new List<Catalog>();
                var others = new Catalog { Name = "Others" };

                // Models are visited in order of their last name segment. As a result, actions
                // inside each catalog end up alphabetical, and catalogs are created in the order
                // of that walk. For example, "B.Add" is visited before "A.Get".
                foreach (var processModel in processModels.OrderBy(x => x.Name.Contains('.') ? x.Name.Split(".").TakeLast(1).First() : x.Name))
                {
                    var parts = processModel.Name.Split('.');

                    // A name without a dot has no catalog path, so it is filed under the Others
                    // catalog.
                    if (parts.Length == 1)
                    {
                        processModel.Action = parts[0];
                        others.Contents.Add(processModel);
                        continue;
                    }

                    // The last segment becomes the Action, and all earlier segments form the
                    // catalog path.
                    processModel.Action = parts[^1];
                    var currentLevel = catalogs;

                    // Trace for "A.B.Get": parts has length 3. At i=0, A is found or created at
                    // the root. At i=1, B is found or created under A, and because i equals 3-2
                    // the model is added to B.Contents.
                    for (var i = 0; i < parts.Length - 1; i++)
                    {
                        var partName = parts[i];
                        // The linear lookup by name means models that share a prefix merge into
                        // one catalog instead of creating duplicates.
                        var catalog = currentLevel.FirstOrDefault(c => c.Name == partName);

                        if (catalog == null)
                        {
                            catalog = new Catalog() { Name = partName };
                            currentLevel.Add(catalog);
                        }

                        // Only the deepest catalog on the path receives the model. Intermediate
                        // catalogs hold only sub-catalogs for this name.
                        if (i == parts.Length - 2)
                        {
                            catalog.Contents.Add(processModel);
                        }

                        currentLevel = catalog.Catalogs;
                    }
                }

                // Others is appended after all other root catalogs, and only if something was
                // filed in it.
                if (others.Contents.Count > 0)
                {
                    catalogs.Add(others);
                }

                Context.Catalogs = catalogs.ToArray();

                return GenerateColors;
            };
        };

        return stage;
    }

    public TransformDefinition GenerateColors()
    {
        var stage = new TransformDefinition("Создаем цвета для Action");
        {
            stage.GetNextStage = () =>
            {
                // Keys are the last name segment, or the whole name when it has no dot. Distinct
                // is needed because ToDictionary throws on duplicate keys, and many models share
                // an action such as "Get".
                var pairs = Context
                    .ProcessModels
                    .Select(x => x.Name.Split(".").Last())
                    .Distinct()
                    .ToDictionary(x => x, action =>
                    {
                        // The first prefix that matches wins, and the match is case-sensitive. For
                        // example, "GetTree" becomes "#2196f3", "Prepare" matches "Pre" and
                        // becomes "#2E7D32", and "getTree" matches nothing.
                        if (action.StartsWith("Get")) return "#2196f3";            // blue-500

                        if (action.StartsWith("Add")) return "#4caf50";             // green-500

                        if (action.StartsWith("Update")) return "#ff9800";          // orange-500

                        if (action.StartsWith("Upsert")) return "#ffc107";          // amber-500

                        if (action.StartsWith("Delete")) return "#f44336";          // red-500

                        if (action.StartsWith("Remove")) return "#f44336";          // red-500

                        if (action.StartsWith("Create")) return "#009688";          // teal-500

                        if (action.StartsWith("Register")) return "#009688";        // teal-500

                        if (action.StartsWith("Action")) return "#312f33";

                        if (action.StartsWith("Execute")) return "#795548";         // brown-500

                        if (action.StartsWith("Send")) return "#ff5722";            // deep orange-500

                        if (action.StartsWith("Pre")) return "#2E7D32";

                        if (action.StartsWith("Cancel")) return "#C62828";

                        if (action.StartsWith("Approve")) return "#558B2F";

                        if (action.StartsWith("Verify")) return "#9E9D24";          // lime-800

                        if (action.StartsWith("Check")) return "#00838F";           // cyan-800

                        if (action.StartsWith("Search")) return "#6200EA";

                        if (action.StartsWith("Find")) return "#6200EA";

                        if (action.StartsWith("Lookup")) return "#7E57C2";

                        if (action.StartsWith("Filter")) return "#9575CD";

                        if (action.StartsWith("Query")) return "#B39DDB";

                        if (action.StartsWith("Explore")) return "#5E35B1";

                        if (action.StartsWith("Start")) return "#43A047";

                        if (action.StartsWith("Restart")) return "#7CB342";

                        if (action.StartsWith("Stop")) return "#E53935";

                        if (action.StartsWith("Status")) return "#546E7A";          // blue-grey-600

                        if (action.StartsWith("Clone")) return "#26A69A";           // teal-400

                        if (action.StartsWith("Restore")) return "#00897B";         // teal-600

                        if (action.StartsWith("Build")) return "#F57C00";           // orange-700

                        if (action.StartsWith("ChangeState")) return "#EF6C00";     // orange-800

                        if (action.StartsWith("Load")) return "#5C6BC0";            // indigo-400

                        if (action.StartsWith("Commit")) return "#3949AB";          // indigo-600

                        if (action.StartsWith("Seed")) return "#8D6E63";

                        if (action.StartsWith("Validate")) return "#00ACC1";        // cyan-600

                        if (action.StartsWith("Impact")) return "#AB47BC";          // purple-400

                        if (action.StartsWith("Cert")) return "#FBC02D";

                        // Any action that matches none of the prefixes above gets this fallback
                        // colour.
                        return "#37474F";
                    });

                Context.ActionColors = pairs;

                return ArtifactLayersGet;
            };
        };

        return stage;
    }

    public CRUDQueryProperties<ArtifactEntity> ArtifactLayersGet()
    {
        var stage = new CRUDQueryProperties<ArtifactEntity>("Слои процессов");
        {
            stage.GetData = stage =>
            {
                var request = new CRUDQueryPropertiesRequest<ArtifactEntity>();
                {
                    // Only artifacts whose Project is "WFM" and whose Category is "PROCESS" are
                    // queried.
                    request.Filter = QB.Filter("And",
                        QB.Condition("string", "Project", "Equal", "WFM"),
                        QB.Condition("string", "Category", "Equal", "PROCESS")
                    );

                    // The high limit is meant to fetch all matching artifacts in a single request.
                    request.Limit = 100000;
                }

                // Only the Layer property is requested, while the next stage also reads
                // "type_name" from each returned row.
                return request.Select(x => x.Layer);
            };
            stage.GetNextStage = result =>
            {
                // A fresh dictionary is created on each run. Rows that share a type_name overwrite
                // each other, so the last one returned wins.
                Context.LayersByType = new Dictionary<string, string>();

                foreach (var model in result.Models)
                {
                    Context.LayersByType[(string)model["type_name"]] = (string)model["Layer"];
                }

                // Building the layer map is the final data step before the result is returned.
                return Success;
            };
        };

        return stage;
    }
}
