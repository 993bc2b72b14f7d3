/*
 * Reconciles the stored subscriptions of one event with the list passed in the init object, as a
 * chain of stages in which each stage returns a factory for the next. It first loads the event's
 * existing subscription records and their EPH/EVENT artifacts. It then sorts each wanted item into
 * add, update or no change, and each record missing from the list into removal. Every queued add
 * or update is checked before any write happens. Saves then run, and removals run last. All stages
 * share state through Context, and Context.Current holds the item in work.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CRUD.Core.Contract;
using CRUD.Models.EventProcessHandler;
using CRUD.Models.Artifact;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Syncs one event's subscriptions and reports, on success, the process names it added, updated
    /// and removed and the drafts it touched.
    /// </summary>
    [Process("System.WFM.EventSubscription.Upsert")]
    public class SystemWFMEventSubscriptionUpsert : BaseTypedProcess<
        SystemWFMEventSubscriptionUpsertInitObject,
        SystemWFMEventSubscriptionUpsertContext,
        SystemWFMEventSubscriptionUpsertProcessResult>, IProcessScript
    {
        public SystemWFMEventSubscriptionUpsert(JToken initObject, JObject session)
            : base(initObject, session) { }

        public override string Layer => "system";

        /// <summary>
        /// Entry stage; it does no work of its own and goes straight to loading the current
        /// subscriptions.
        /// </summary>
        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start")
            {
                GetNextStage = () => () => SubscriptionsGet(),
            };

            return stage;
        }

        /// <summary>
        /// Terminal stage for every failure path; it returns whatever Error the failing stage set
        /// just before routing here.
        /// </summary>
        public EndDefinition Failed()
        {
            return new EndDefinition("Failed")
            {
                GetData = (stage) => FailedResult(Error),
            };
        }

        /// <summary>
        /// Terminal stage reached only after the removal queue is empty; it returns the event name
        /// with the five name lists that the save and remove stages filled.
        /// </summary>
        public EndDefinition Success()
        {
            return new EndDefinition("Success")
            {
                GetData = (stage) => SuccessResult<SystemWFMEventSubscriptionUpsertProcessResult>(new SystemWFMEventSubscriptionUpsertProcessResult
                {
                    Event = InitObject.Event,
                    Added = Context.Added,
                    Updated = Context.Updated,
                    Removed = Context.Removed,
                    Drafts = Context.Drafts,
                    DraftsDropped = Context.DraftsDropped,
                }),
            };
        }

        /// <summary>
        /// Loads every subscription record stored for InitObject.Event into Context.Existing, which
        /// PrepareData later matches by ProcessName.
        /// </summary>
        public CRUDQuery<EventProcessHandlerEntity> SubscriptionsGet()
        {
            var stage = new CRUDQuery<EventProcessHandlerEntity>("Получаем подписки события")
            {
                GetData = (stage) => new CRUDQueryRequest
                {
                    Filter = Filter("And", Condition("string", "Event", "Equal", InitObject.Event)),
                },
                GetNextStage = (result) =>
                {
                    Context.Existing = result.Models;
                    return () => ArtifactsGet();
                }
            };

            return stage;
        }

        /// <summary>
        /// Loads the EPH/EVENT artifacts whose source data names this event; PrepareData uses them
        /// to spot records without an artifact and removals that are committed to git.
        /// </summary>
        public CRUDQuery<ArtifactEntity> ArtifactsGet()
        {
            var stage = new CRUDQuery<ArtifactEntity>("Артефакты подписок события")
            {
                GetData = (stage) => new CRUDQueryRequest
                {
                    Filter = Filter("And",
                        Condition("string", "Project", "Equal", "EPH"),
                        Condition("string", "Category", "Equal", "EVENT"),
                        Condition("string", "Source_Data.Event", "Equal", InitObject.Event)),
                },
                GetNextStage = (result) =>
                {
                    // Each artifact is flattened to TypeName, Origin and ProcessName, so later
                    // lookups match artifacts to records by ProcessName alone.
                    Context.Artifacts = new JArray(result.Models.Select((model) => JObject.FromObject(new
                    {
                        TypeName = model.Id,
                        Origin = model.Origin,
                        ProcessName = (string)model.Source_Data["ProcessName"],
                    })));
                    return () => PrepareData();
                }
            };

            return stage;
        }

        /// <summary>
        /// Builds the work queues in one pass and can fail before any write happens, either on a
        /// duplicate process name or on a removal that has a git artifact.
        /// </summary>
        public TransformDefinition PrepareData()
        {
            var stage = new TransformDefinition("Подготовка данных")
            {
                GetNextStage = () =>
                {
                    // A missing Subscriptions list is treated as empty, which queues every
                    // existing record for removal.
                    var wanted = InitObject.Subscriptions ?? new JArray();

                    // Every queue and result list is reset here, so the loops that follow always
                    // start from empty arrays.
                    Context.ValidateQueue = new JArray();
                    Context.SaveQueue = new JArray();
                    Context.RemoveQueue = new JArray();
                    Context.Added = new JArray();
                    Context.Updated = new JArray();
                    Context.Removed = new JArray();
                    Context.Drafts = new JArray();
                    Context.DraftsDropped = new JArray();

                    // Two wanted items with the same ProcessName, for example two entries for X,
                    // fail the whole run with DuplicateSubscription listing X, because later
                    // matching by name could not tell them apart.
                    var duplicates = wanted
                        .GroupBy((item) => (string)item["ProcessName"])
                        .Where((group) => group.Count() > 1)
                        .Select((group) => group.Key)
                        .ToArray();
                    if (duplicates.Length != 0)
                    {
                        Error = SALError.Create("DuplicateSubscription", "Процесс подписан дважды: " + string.Join(", ", duplicates));
                        return () => Failed();
                    }

                    // Treats a missing filter, a JSON null and an empty object as the same value,
                    // so a stored {} and an absent filter in the request do not count as a change.
                    Func<JToken, JToken> normalize = (filter) =>
                        filter != null && filter.Type != JTokenType.Null && (!(filter is JObject o) || o.HasValues) ? filter : JValue.CreateNull();

                    foreach (JToken item in wanted)
                    {
                        var processName = (string)item["ProcessName"];
                        // Matching is by ProcessName only; a name with no stored record becomes an
                        // Add.
                        var record = Context.Existing.FirstOrDefault((row) => row.ProcessName == processName);
                        if (record == null)
                        {
                            // Items are deep-cloned before Action is set, so the caller's init
                            // object is not changed.
                            var itemCopy = (JObject)item.DeepClone();
                            itemCopy["Action"] = "Add";
                            Context.ValidateQueue.Add(itemCopy);
                        }
                        else
                        {
                            // A record that has no artifact for its process name is queued as an
                            // Update even when its fields match, so the later upsert can produce
                            // the artifact.
                            var hasArtifact = Context.Artifacts.Any((row) => (string)row["ProcessName"] == processName);
                            // The boolean casts need every wanted item to carry SaveCompleted and
                            // SaveManual. An unchanged record with an artifact is queued for
                            // nothing.
                            var changed = !JToken.DeepEquals(normalize(record.Filter), normalize(item["Filter"])) ||
                                record.SaveCompleted != (bool)item["SaveCompleted"] ||
                                record.SaveManual != (bool)item["SaveManual"] ||
                                !hasArtifact;
                            if (changed)
                            {
                                var itemCopy = (JObject)item.DeepClone();
                                // The record Id is carried on the queued copy because
                                // SubscriptionUpdate patches by Id.
                                itemCopy["Id"] = record.Id;
                                itemCopy["Action"] = "Update";
                                Context.ValidateQueue.Add(itemCopy);
                            }
                        }
                    }

                    // Records whose ProcessName appears in no wanted item are the ones to remove.
                    var removable = Context.Existing.Where((row) => wanted.All((item) => (string)item["ProcessName"] != row.ProcessName));
                    foreach (var record in removable)
                    {
                        var artifacts = Context.Artifacts.Where((row) => (string)row["ProcessName"] == record.ProcessName).ToArray();

                        // A removal with an artifact whose Origin is git stops the run with
                        // SubscriptionCommitted, before any validation or write happens.
                        var git = artifacts.FirstOrDefault((row) => (string)row["Origin"] == "git");
                        if (git != null)
                        {
                            Error = SALError.Create("SubscriptionCommitted", $"Подписка EPH/EVENT/{git["TypeName"]} закоммичена в git — удалите артефакт в разделе «Артефакты»");
                            return () => Failed();
                        }

                        var item = JObject.FromObject(record);
                        // Artifact holds the TypeName of the first draft artifact, or null when
                        // there is none; SubscriptionDelete reads it to decide whether a draft
                        // must also be dropped.
                        item["Artifact"] = artifacts.Where((row) => (string)row["Origin"] == "draft").Select((row) => row["TypeName"]).FirstOrDefault();
                        Context.RemoveQueue.Add(item);
                    }

                    return () => ValidateNext();
                }
            };

            return stage;
        }

        /// <summary>
        /// Pops the next item from ValidateQueue into Context.Current and routes it through the
        /// layer lookup and validation. When the queue is empty, it goes on to the saves, so every
        /// save happens only after all items pass.
        /// </summary>
        public TransformDefinition ValidateNext()
        {
            var stage = new TransformDefinition("Следующая проверка")
            {
                GetNextStage = () =>
                {
                    Context.Current = (JObject?)Context.ValidateQueue.First;
                    if (Context.Current == null)
                    {
                        return () => SaveNext();
                    }

                    // The item is taken off the queue before the next stage so the loop moves
                    // forward; SubscriptionValidate later re-adds the same object to SaveQueue.
                    Context.ValidateQueue.First?.Remove();
                    return () => ProcessLayerGet();
                }
            };

            return stage;
        }

        /// <summary>
        /// Pops the next validated item and picks the CRUD stage from its Action, which is either
        /// Add or Update; when the queue is empty, it goes on to removals.
        /// </summary>
        public TransformDefinition SaveNext()
        {
            var stage = new TransformDefinition("Следующая подписка")
            {
                GetNextStage = () =>
                {
                    Context.Current = (JObject?)Context.SaveQueue.First;
                    if (Context.Current == null)
                    {
                        return () => RemoveNext();
                    }

                    Context.SaveQueue.First?.Remove();
                    if ((string)Context.Current["Action"]! == "Add")
                    {
                        return () => SubscriptionAdd();
                    }
                    return () => SubscriptionUpdate();
                }
            };

            return stage;
        }

        /// <summary>
        /// Pops the next removal; Success is reached only when this queue is empty.
        /// </summary>
        public TransformDefinition RemoveNext()
        {
            var stage = new TransformDefinition("Следующая отписка")
            {
                GetNextStage = () =>
                {
                    Context.Current = (JObject?)Context.RemoveQueue.First;
                    if (Context.Current == null)
                    {
                        return () => Success();
                    }

                    Context.RemoveQueue.First?.Remove();
                    return () => SubscriptionDelete();
                }
            };

            return stage;
        }

        /// <summary>
        /// Deletes the record by the Id copied from the stored entity in PrepareData and records
        /// its process name as removed.
        /// </summary>
        public CRUDDelete<EventProcessHandlerEntity> SubscriptionDelete()
        {
            var stage = new CRUDDelete<EventProcessHandlerEntity>("Удаляем подписку")
            {
                GetData = (stage) => new CRUDDeleteRequest
                {
                    Id = (long)Context.Current["Id"]!
                },
                GetNextStage = (result) =>
                {
                    Context.Removed.Add((string)Context.Current["ProcessName"]!);
                    // Only a removal that found a draft artifact goes through the draft-drop
                    // stage; both a missing value and a JSON null skip it.
                    if (Context.Current["Artifact"] != null && Context.Current["Artifact"].Type != JTokenType.Null)
                    {
                        return () => SubscriptionDraftDelete();
                    }
                    return () => RemoveNext();
                }
            };

            return stage;
        }

        /// <summary>
        /// Runs Dynamic.DeleteDraft for the draft artifact found in PrepareData, then records it as
        /// EPH/EVENT/TypeName in DraftsDropped.
        /// </summary>
        public CommandDefinition SubscriptionDraftDelete()
        {
            var stage = new CommandDefinition("Снимаем черновик подписки", "Dynamic.DeleteDraft")
            {
                GetData = (stage) => new
                {
                    Handler = new
                    {
                        Project = "EPH",
                        Category = "EVENT",
                        TypeName = (string)Context.Current["Artifact"]!,
                    },
                },
                GetNextStage = () =>
                {
                    Context.DraftsDropped.Add("EPH/EVENT/" + (string)Context.Current["Artifact"]);
                    return () => RemoveNext();
                }
            };

            return stage;
        }

        /// <summary>
        /// Creates a new record from the validated item, with Layer taken from ProcessLayerGet. A
        /// Filter that is not a JSON object is stored as null.
        /// </summary>
        public CRUDAdd<EventProcessHandlerEntity> SubscriptionAdd()
        {
            var stage = new CRUDAdd<EventProcessHandlerEntity>("Добавляем подписку")
            {
                GetData = (stage) => new EventProcessHandlerEntity
                {
                    Event = InitObject.Event,
                    ProcessName = (string)Context.Current["ProcessName"]!,
                    Filter = Context.Current["Filter"] as JObject,
                    SaveCompleted = (bool)Context.Current["SaveCompleted"]!,
                    SaveManual = (bool)Context.Current["SaveManual"]!,
                    Layer = (string)Context.Current["Layer"]!,
                },
                GetNextStage = (result) =>
                {
                    // The saved entity's properties are merged over the item so that
                    // SubscriptionApply works from what was actually stored.
                    Context.Current.Merge(JObject.FromObject(result.Model));
                    Context.Added.Add((string)Context.Current["ProcessName"]!);
                    return () => SubscriptionApply();
                }
            };

            return stage;
        }

        /// <summary>
        /// Runs Dynamic.Upsert with the item as its request after stripping Id, Action and
        /// Artifact. A false Success fails the run with SubscriptionUpsertFailed and the joined
        /// error texts.
        /// </summary>
        public CommandDefinition SubscriptionApply()
        {
            var stage = new CommandDefinition("Собираем подписку", "Dynamic.Upsert")
            {
                GetData = (stage) =>
                {
                    // The deep clone keeps Artifact on Context.Current, which is still needed
                    // below to record the draft name.
                    var queue = (JObject)Context.Current.DeepClone();
                    queue.Remove("Id");
                    queue.Remove("Action");
                    queue.Remove("Artifact");
                    return new
                    {
                        Handler = new
                        {
                            Project = "EPH",
                            Category = "EVENT",
                            TypeName = "",
                        },
                        Request = queue,
                    };
                },
                GetNextStage = () =>
                {
                    if (!(bool)Result["Success"])
                    {
                        Error = SALError.Create("SubscriptionUpsertFailed",
                            $"{Context.Current["ProcessName"]}: " + string.Join("; ", ((JArray)Result["Errors"]).Select((e) => (string)e)));
                        return () => Failed();
                    }

                    // The draft is recorded as EPH/EVENT plus the Artifact value set by
                    // SubscriptionValidate.
                    Context.Drafts.Add("EPH/EVENT/" + (string)Context.Current["Artifact"]);
                    return () => SaveNext();
                }
            };

            return stage;
        }

        /// <summary>
        /// Patches only Filter, SaveCompleted, SaveManual and Layer on the record by Id; Event and
        /// ProcessName are left as stored.
        /// </summary>
        public CRUDUpdate<EventProcessHandlerEntity> SubscriptionUpdate()
        {
            var stage = new CRUDUpdate<EventProcessHandlerEntity>("Обновляем подписку")
            {
                GetData = (stage) => CRUDPatch.Of<EventProcessHandlerEntity>((long)Context.Current["Id"]!)
                    .Set(x => x.Filter, Context.Current["Filter"] as JObject)
                    .Set(x => x.SaveCompleted, (bool)Context.Current["SaveCompleted"]!)
                    .Set(x => x.SaveManual, (bool)Context.Current["SaveManual"]!)
                    .Set(x => x.Layer, (string)Context.Current["Layer"]!),
                GetNextStage = (result) =>
                {
                    // Merging the returned entity keeps the item in line with the stored record
                    // before the upsert, just as SubscriptionAdd does.
                    Context.Current.Merge(JObject.FromObject(result.Model));
                    Context.Updated.Add((string)Context.Current["ProcessName"]!);
                    return () => SubscriptionApply();
                }
            };

            return stage;
        }

        /// <summary>
        /// Runs the layer lookup for the current item's process name; an error in that lookup goes
        /// straight to Failed.
        /// </summary>
        public SubDefinition<SystemCommonWFMProcessGetLayerInitObject, SystemCommonWFMProcessGetLayerProcessResult> ProcessLayerGet()
        {
            var stage = new SubDefinition<SystemCommonWFMProcessGetLayerInitObject, SystemCommonWFMProcessGetLayerProcessResult>("Получаем слой процесса")
            {
                GetData = (stage) => new SystemCommonWFMProcessGetLayerInitObject
                {
                    ProcessName = (string)Context.Current["ProcessName"]!,
                },
                GetNextStage = (result) =>
                {
                    // Layer is stored on the item because validation, add and update all read it
                    // from there.
                    Context.Current["Layer"] = result.Layer;
                    return () => SubscriptionValidate();
                },
                GetNextErrorStage = () => () => Failed()
            };

            return stage;
        }

        /// <summary>
        /// Runs Dynamic.Validate on the item with its resolved layer; a false Success fails the run
        /// with SubscriptionInvalid and the joined error texts.
        /// </summary>
        public CommandDefinition SubscriptionValidate()
        {
            var stage = new CommandDefinition("Проверяем подписку", "Dynamic.Validate")
            {
                GetData = (stage) => new
                {
                    Handler = new
                    {
                        Project = "EPH",
                        Category = "EVENT",
                        TypeName = "",
                    },
                    Request = new
                    {
                        Event = InitObject.Event,
                        ProcessName = Context.Current["ProcessName"],
                        Filter = Context.Current["Filter"],
                        SaveCompleted = Context.Current["SaveCompleted"],
                        SaveManual = Context.Current["SaveManual"],
                        Layer = Context.Current["Layer"],
                    },
                },
                GetNextStage = () =>
                {
                    if (!(bool)Result["Success"])
                    {
                        Error = SALError.Create("SubscriptionInvalid",
                            $"{Context.Current["ProcessName"]}: " + string.Join("; ", ((JArray)Result["Errors"]).Select((e) => (string)e)));
                        return () => Failed();
                    }

                    // The handler details returned by validation are kept as Artifact, and
                    // SubscriptionApply later names the draft with them.
                    Context.Current["Artifact"] = Result["Details"]["Handler"];
                    // Only items that pass validation reach SaveQueue, in the same order they left
                    // ValidateQueue.
                    Context.SaveQueue.Add(Context.Current);
                    return () => ValidateNext();
                }
            };

            return stage;
        }
    }
}
