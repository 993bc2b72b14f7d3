/*
 * Removes an API method: its FrontProcessHandler record, its FPH/FRONT draft artifact, and its
 * explicit entries in dependent AUTH catalogs and roles. A method whose artifact is in git is
 * refused with ApiCommitted, and one with neither record nor draft fails with MethodNotFound.
 * After the record and draft steps, DependentsGet builds a queue that ArtifactNext and ArtifactGet
 * work through one item at a time, writing back each edited file with Dynamic.Upsert or deleting a
 * draft left empty. Context carries the method's layer, the current queue item and edited file,
 * and the change lists that Success reports.
 */
using System;
using System.ComponentModel;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.FrontProcessHandler;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemWFMAPIRemoveInitObject
    {
        public string MethodName { get; set; }
    }

    public class SystemWFMAPIRemoveContext
    {
        public FrontProcessHandlerEntity FrontHandler { get; set; }
        /// <summary>
        /// True when the method's artifact was found with an Origin other than git.
        /// </summary>
        public bool FphDraft { get; set; }
        /// <summary>
        /// Decides which catalogs and roles may be edited: the record's Layer, or the artifact's
        /// when the record is missing or has none.
        /// </summary>
        public string MethodLayer { get; set; }
        public bool RecordDeleted { get; set; }
        public bool FphDraftDeleted { get; set; }
        public JArray Queue { get; set; }
        public JObject Current { get; set; }
        public JObject CurrentFile { get; set; }
        /// <summary>
        /// Name of the last catalog edited; a later catalog overwrites an earlier one.
        /// </summary>
        public string Catalog { get; set; }
        public JArray Roles { get; set; }
        /// <summary>
        /// Paths of catalogs and roles written back with Dynamic.Upsert; DraftsDropped holds the
        /// paths of drafts deleted instead.
        /// </summary>
        public JArray Drafts { get; set; }
        public JArray DraftsDropped { get; set; }
    }

    public class SystemWFMAPIRemoveProcessResult
    {
        public string Method { get; set; }
        public bool FphDraftDeleted { get; set; }
        public bool RecordDeleted { get; set; }
        public string Catalog { get; set; }
        public JArray Roles { get; set; }
        public JArray Drafts { get; set; }
        public JArray DraftsDropped { get; set; }
    }

    /// <summary>
    /// ApiCommitted and MethodNotFound are raised in FphArtifactGet before anything is deleted; the
    /// two upsert codes can arise only after the record and draft deletions have run.
    /// </summary>
    public class SystemWFMAPIRemoveErrors
    {
        [Description("API закоммичен в git — снимается через System.Artifact.Delete с коммитом")]
        public const string ApiCommitted = "ApiCommitted";

        [Description("Роль не сохранилась — проверка артефакта отказала")]
        public const string RoleUpsertFailed = "RoleUpsertFailed";

        [Description("Каталог прав не сохранился — проверка артефакта отказала")]
        public const string CatalogUpsertFailed = "CatalogUpsertFailed";

        [Description("Метода нет — удалять нечего")]
        public const string MethodNotFound = "MethodNotFound";
    }

    [Process("System.WFM.API.Remove")]
    public class SystemWFMAPIRemove : BaseTypedProcess<
        SystemWFMAPIRemoveInitObject, SystemWFMAPIRemoveContext, SystemWFMAPIRemoveProcessResult>, IProcessScript
    {
        public SystemWFMAPIRemove(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        // удаление — системная операция
        public override string Layer => "system";

        public StartDefinition Start()
            => new StartDefinition("Start") { GetNextStage = () => FrontHandlerGet };

        public EndDefinition Failed()
            => new EndDefinition("Failed")
            {
                GetData = (stage) => { return FailedResult(Error); }
            };

        public EndDefinition Success()
            => new EndDefinition("Success")
            {
                GetData = (stage) =>
                {
                    // Method echoes the input; the flags and lists show what was actually removed
                    // or rewritten.
                    return SuccessResult(new SystemWFMAPIRemoveProcessResult()
                    {
                        Method = InitObject.MethodName,
                        FphDraftDeleted = Context.FphDraftDeleted,
                        RecordDeleted = Context.RecordDeleted,
                        Catalog = Context.Catalog,
                        Roles = Context.Roles,
                        Drafts = Context.Drafts,
                        DraftsDropped = Context.DraftsDropped,
                    });
                }
            };

        public CRUDQueryFirst<FrontProcessHandlerEntity> FrontHandlerGet()
            => new CRUDQueryFirst<FrontProcessHandlerEntity>("Получаем FrontHandler")
            {
                GetData = (stage) =>
                {
                    return new CRUDQueryFirstRequest
                    {
                        Filter = Filter("And",
                            Condition("string", "Method", "Equal", InitObject.MethodName)
                        ),
                        Default = true
                    };
                },
                GetNextStage = (result) =>
                {
                    Context.FrontHandler = result.Model;
                    Context.MethodLayer = Context.FrontHandler?.Layer;
                    // The result lists start empty here so later stages can add to them without
                    // null checks, and Success reports empty arrays when nothing changed.
                    Context.Roles = new JArray();
                    Context.Drafts = new JArray();
                    Context.DraftsDropped = new JArray();
                    return FphArtifactGet;
                }
            };

        // ── артефакт метода: из git — отказ; черновик — снять вместе с записью
        public CommandDefinition FphArtifactGet()
            => new CommandDefinition("Артефакт метода", "Dynamic.Artifact.Get")
            {
                GetData = (stage) => new
                {
                    Artifact = new { Module = "FPH", Type = "FRONT", Name = InitObject.MethodName }
                },
                GetNextStage = () =>
                {
                    // This check runs ahead of every delete, so a git-origin artifact stops the
                    // run with nothing changed.
                    if ((bool)Result["Found"] && (string)Result["Origin"] == "git")
                    {
                        Error = SALError.Create(SystemWFMAPIRemoveErrors.ApiCommitted,
                            $"Метод '{InitObject.MethodName}' закоммичен в git — удалите артефакт FPH/FRONT/{InitObject.MethodName} через System.Artifact.Delete с коммитом");
                        return Failed;
                    }
                    Context.FphDraft = (bool)Result["Found"];
                    // Branching: record and draft → FrontHandlerDelete then FphDraftDelete; record
                    // only → FrontHandlerDelete then DependentsGet; draft only → FphDraftDelete;
                    // neither → MethodNotFound. The artifact's layer is used only when the record
                    // gave none.
                    if (Context.FphDraft && Context.MethodLayer == null)
                        Context.MethodLayer = (string)Result["Layer"];
                    if (Context.FrontHandler != null)
                        return FrontHandlerDelete;
                    if (Context.FphDraft)
                        return FphDraftDelete;
                    Error = SALError.Create(SystemWFMAPIRemoveErrors.MethodNotFound, $"Метода '{InitObject.MethodName}' нет");
                    return Failed;
                }
            };

        public CRUDDelete<FrontProcessHandlerEntity> FrontHandlerDelete()
            => new CRUDDelete<FrontProcessHandlerEntity>("Удаляем FrontHandler")
            {
                GetData = (stage) => new CRUDDeleteRequest { Id = Context.FrontHandler.Id },
                GetNextStage = (result) =>
                {
                    Context.RecordDeleted = true;
                    return Context.FphDraft ? FphDraftDelete : DependentsGet;
                }
            };

        public CommandDefinition FphDraftDelete()
            => new CommandDefinition("Снимаем черновик метода", "Dynamic.DeleteDraft")
            {
                GetData = (stage) => new
                {
                    path = new { Project = "FPH", Category = "FRONT", Name = InitObject.MethodName }
                },
                GetNextStage = () =>
                {
                    // Deleted is copied from the command's answer, so Success can report false if
                    // the draft was not actually removed.
                    Context.FphDraftDeleted = (bool)Result["Deleted"];
                    return DependentsGet;
                }
            };

        // ── каталоги и роли, где названо право метода
        public CommandDefinition DependentsGet()
            => new CommandDefinition("Где названо право метода", "Dynamic.GetDependents")
            {
                GetData = (stage) => new
                {
                    path = new { Project = "FPH", Category = "FRONT", Name = InitObject.MethodName },
                    listName = "Logical"
                },
                GetNextStage = () =>
                {
                    // Only AUTH rows with Category CATALOG or ROLE are queued; every other
                    // dependent is ignored.
                    Context.Queue = new JArray(Result["Logical"].Where(row =>
                        (string)row["Project"] == "AUTH"
                        && ((string)row["Category"] == "CATALOG" || (string)row["Category"] == "ROLE")));
                    return ArtifactNext;
                }
            };

        public TransformDefinition ArtifactNext()
            => new TransformDefinition("Следующий каталог или роль")
            {
                GetNextStage = () =>
                {
                    // An empty queue gives a null First and ends at Success; otherwise the head is
                    // removed first, so each queued item is fetched once, and every path out of
                    // ArtifactGet, ArtifactUpsert and ArtifactDraftDrop except a failed upsert
                    // comes back here.
                    Context.Current = (JObject)Context.Queue.First;
                    if (Context.Current == null)
                        return Success;
                    Context.Queue.First.Remove();
                    return ArtifactGet;
                }
            };

        public CommandDefinition ArtifactGet()
            => new CommandDefinition("Получаем файл каталога или роли", "Dynamic.Artifact.Get")
            {
                GetData = (stage) => new
                {
                    Artifact = new { Module = "AUTH", Type = (string)Context.Current["Category"], Name = (string)Context.Current["TypeName"] }
                },
                GetNextStage = () =>
                {
                    // Skipped when not found, and when both layers are known and differ: with
                    // method layer "system", a "platform" artifact is left alone, while an
                    // artifact or a method without a layer is edited.
                    if ((bool)Result["Found"] == false)
                        return ArtifactNext;
                    // Чужие слои не трогаются — как в System.WFM.API.Upsert
                    if (Context.MethodLayer != null && (string)Result["Layer"] != null && (string)Result["Layer"] != Context.MethodLayer)
                        return ArtifactNext;
                    // Edits are made on a deep copy, so Result's own SourceData is untouched and
                    // the copy is what ArtifactUpsert sends.
                    var file = (JObject)Result["SourceData"].DeepClone();
                    var catalog = (string)Context.Current["Category"] == "CATALOG";
                    // Catalogs keep Permissions objects matched by StrId, roles keep Allow strings
                    // matched as a whole; a missing list becomes a detached empty array, which
                    // matches nothing and so skips the item.
                    var list = file[catalog ? "Permissions" : "Allow"] as JArray ?? new JArray();
                    // Снимаем только явную запись; маски «prefix.*» не правятся
                    var mine = list.Where(item => catalog
                        ? (string)item["StrId"] == InitObject.MethodName
                        : (string)item == InitObject.MethodName).ToList();
                    if (mine.Count == 0)
                        return ArtifactNext;
                    // The matches are collected with ToList first, so the array is not changed
                    // while it is being enumerated.
                    foreach (var item in mine)
                        item.Remove();
                    // Catalog is overwritten for every edited catalog, while each edited role is
                    // appended to Roles.
                    if (catalog)
                        Context.Catalog = (string)Context.Current["TypeName"];
                    else
                        Context.Roles.Add((string)Context.Current["TypeName"]);
                    // list is the array inside file, so its Count is taken after the removals.
                    // Example: a draft role whose Allow held only MethodName ends with Count 0 and
                    // goes to ArtifactDraftDrop; the same role from git, or a draft with other
                    // entries left, goes to ArtifactUpsert.
                    Context.CurrentFile = file;
                    // Черновик, в котором после снятия ничего не осталось, жил только ради метода — снимаем его целиком
                    if ((string)Result["Origin"] == "draft" && list.Count == 0)
                        return ArtifactDraftDrop;
                    return ArtifactUpsert;
                }
            };

        public CommandDefinition ArtifactUpsert()
            => new CommandDefinition("Записываем каталог или роль", "Dynamic.Upsert")
            {
                GetData = (stage) => new
                {
                    Artifact = new { Module = "AUTH", Type = (string)Context.Current["Category"], Name = (string)Context.Current["TypeName"] },
                    SourceData = Context.CurrentFile
                },
                GetNextStage = () =>
                {
                    // Path in the form AUTH/<Category>/<TypeName>, used both in the error text and
                    // in Drafts.
                    var path = "AUTH/" + Context.Current["Category"] + "/" + Context.Current["TypeName"];
                    // A rejected write fails the run with the catalog or role code and the joined
                    // Errors; the record and method draft deleted earlier stay deleted, as Failed
                    // undoes nothing.
                    if ((bool)Result["Success"] == false)
                    {
                        var catalog = (string)Context.Current["Category"] == "CATALOG";
                        Error = SALError.Create(
                            catalog ? SystemWFMAPIRemoveErrors.CatalogUpsertFailed : SystemWFMAPIRemoveErrors.RoleUpsertFailed,
                            path + ": " + string.Join("; ", Result["Errors"].Select(e => (string)e)));
                        return Failed;
                    }
                    Context.Drafts.Add(path);
                    return ArtifactNext;
                }
            };

        public CommandDefinition ArtifactDraftDrop()
            => new CommandDefinition("Снимаем опустевший черновик", "Dynamic.DeleteDraft")
            {
                GetData = (stage) => new
                {
                    path = new { Project = "AUTH", Category = (string)Context.Current["Category"], Name = (string)Context.Current["TypeName"] }
                },
                GetNextStage = () =>
                {
                    // The dropped path is recorded once the command completes; its answer is not
                    // read.
                    Context.DraftsDropped.Add("AUTH/" + Context.Current["Category"] + "/" + Context.Current["TypeName"]);
                    return ArtifactNext;
                }
            };
    }
}
