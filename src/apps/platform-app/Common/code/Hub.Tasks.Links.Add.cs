/*
 * Links two issues after validating the request, as a chain of stages that each name the next. The
 * chain runs Start, IssuesGet, PairLinksGet, GraphLinksGet, PrepareData, LinkAdd, HistoryFromAdd,
 * HistoryToAdd and then Success. The stages share state through Context: the two issues, the links
 * already between them, all part_of and depends_on links, and the created link. A failed check
 * stores Error and routes to Failed instead. Once the link is stored, each of the two issues gets
 * a history entry describing its own side of it.
 */
#region
using CRUD.Models.Issue;
using CRUD.Models.IssueHistory;
using CRUD.Models.IssueLink;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using CRUD.Core.Contract;
#endregion

namespace ELTATIX.Sources.PROCESS
{
    [ProcessAttribute("Hub.Tasks.Links.Add")]
    public class HubTasksLinksAdd : BaseTypedProcess<HubTasksLinksAddInitObject, HubTasksLinksAddContext, HubTasksLinksAddProcessResult>, IProcessScript
    {
        public HubTasksLinksAdd(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        /// <summary>
        /// Выполняет начало процесса
        /// </summary>
        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start")
            {
                GetNextStage = () => IssuesGet,
            };
            return stage;
        }

        /// <summary>
        /// Ошибка
        /// </summary>
        public EndDefinition Failed()
        {
            // Failed reports whatever Error the stage that routed here stored, so every branch
            // that returns Failed sets Error first.
            var stage = new EndDefinition("Failed")
            {
                GetData = (stage) => FailedResult(Error),
            };
            return stage;
        }

        /// <summary>
        /// Успех
        /// </summary>
        public EndDefinition Success()
        {
            // Context.Link is set by LinkAdd, and Success is reached only after that stage and
            // both history stages.
            var stage = new EndDefinition("Success")
            {
                GetData = (stage) => SuccessResult(new HubTasksLinksAddProcessResult()
                {
                    Link = Context.Link,
                }),
            };
            return stage;
        }

        /// <summary>
        /// Получаем задачи
        /// </summary>
        public CRUDQuery<IssueEntity> IssuesGet()
        {
            // One query fetches both issues by id; when FromId equals ToId, the list holds the
            // same id twice and at most one issue comes back.
            var stage = new CRUDQuery<IssueEntity>("Получаем задачи")
            {
                GetData = (stage) => new CRUDQueryRequest()
                {
                    Filter = QB.Filter("And",
                        QB.Condition("long[]", "Id", "In", new[] { InitObject.FromId, InitObject.ToId })),
                },
                GetNextStage = (result) =>
                {
                    // Each requested id that no returned issue carries is reported. For FromId 4
                    // and ToId 9, with only issue 4 found, missing is [9] and the message names
                    // #9.
                    var issues = result.Models;
                    // Оба якоря обязаны существовать
                    var missing = new[] { InitObject.FromId, InitObject.ToId }
                        .Where(id => issues.All(x => x.Id != id))
                        .ToArray();
                    if (missing.Length > 0)
                    {
                        Error = SAL.Abstractions.SALError.Create("TaskNotFound",
                            "Задачи " + string.Join(", ", missing.Select(id => $"#{id}")) + " нет");
                        return Failed;
                    }
                    // Both ids were just confirmed present, so First cannot fail here; From and To
                    // supply ProjectId and Status to the part_of checks.
                    Context.From = issues.First(x => x.Id == InitObject.FromId);
                    Context.To = issues.First(x => x.Id == InitObject.ToId);
                    return PairLinksGet;
                },
            };
            return stage;
        }

        /// <summary>
        /// Связи этой пары (любого направления и вида)
        /// </summary>
        public CRUDQuery<IssueLinkEntity> PairLinksGet()
        {
            var stage = new CRUDQuery<IssueLinkEntity>("Связи этой пары")
            {
                GetData = (stage) =>
                {
                    // Requiring both FromId and ToId to be in the pair matches links in either
                    // direction and of any kind. It also matches a row whose two ends are the same
                    // one of these ids. Any row found makes PrepareData reject the request.
                    var pair = new[] { InitObject.FromId, InitObject.ToId };
                    return new CRUDQueryRequest()
                    {
                        Filter = QB.Filter("And",
                            QB.Condition("long[]", "FromId", "In", pair),
                            QB.Condition("long[]", "ToId", "In", pair)),
                    };
                },
                GetNextStage = (result) =>
                {
                    Context.PairLinks = result.Models;
                    return GraphLinksGet;
                },
            };
            return stage;
        }

        /// <summary>
        /// Связи с порядком (part_of, depends_on)
        /// </summary>
        public CRUDQuery<IssueLinkEntity> GraphLinksGet()
        {
            // The filter is on Kind alone, so every part_of and depends_on link in the store is
            // loaded, not only those touching these two issues. Both the single-parent check and
            // the cycle search need that wider graph.
            var stage = new CRUDQuery<IssueLinkEntity>("Связи с порядком (part_of, depends_on)")
            {
                GetData = (stage) => new CRUDQueryRequest()
                {
                    Filter = QB.Filter("And",
                        QB.Condition("string[]", "Kind", "In", new[] { "part_of", "depends_on" })),
                },
                GetNextStage = (result) =>
                {
                    Context.GraphLinks = result.Models;
                    return PrepareData;
                },
            };
            return stage;
        }

        public TransformDefinition PrepareData()
        {
            var stage = new TransformDefinition("Проверяем связь")
            {
                GetNextStage = () =>
                {
                    // The checks run in a fixed order, so the first rule broken decides the error:
                    // kind, self-link, existing pair link, then the part_of rules, then cycles.
                    var kinds = new[] { "part_of", "depends_on", "relates" };
                    if (!kinds.Contains(InitObject.Kind))
                    {
                        Error = SAL.Abstractions.SALError.Create("LinkKindUnknown",
                            $"Вид связи {InitObject.Kind} неизвестен (допустимо: {string.Join(", ", kinds)})");
                        return Failed;
                    }
                    if (InitObject.FromId == InitObject.ToId)
                    {
                        Error = SAL.Abstractions.SALError.Create("LinkToSelf",
                            $"Задача #{InitObject.FromId} не может быть связана сама с собой");
                        return Failed;
                    }
                    // Any existing row blocks the new link, even one of a different kind or
                    // pointing the other way.
                    var existing = Context.PairLinks.FirstOrDefault();
                    if (existing != null)
                    {
                        Error = SAL.Abstractions.SALError.Create("LinkExists",
                            $"Задачи уже связаны: #{existing.FromId} {existing.Kind} #{existing.ToId}");
                        return Failed;
                    }
                    if (InitObject.Kind == "part_of")
                    {
                        if (Context.From.ProjectId != Context.To.ProjectId)
                        {
                            Error = SAL.Abstractions.SALError.Create("LinkProjectMismatch",
                                $"#{Context.From.Id} и #{Context.To.Id} в разных проектах: частью можно сделать только задачу своего проекта");
                            return Failed;
                        }
                        // Only the From side, the issue becoming a part, must be in status "open";
                        // the status of To is not checked.
                        if (Context.From.Status != "open")
                        {
                            Error = SAL.Abstractions.SALError.Create("LinkPartStarted",
                                $"#{Context.From.Id} уже в статусе {Context.From.Status}: частью другой задачи становится только открытая задача");
                            return Failed;
                        }
                        // A part_of link pointing out of From is its parent, and an issue may have
                        // only one.
                        var parent = Context.GraphLinks.FirstOrDefault(x => x.Kind == "part_of" && x.FromId == Context.From.Id);
                        if (parent != null)
                        {
                            Error = SAL.Abstractions.SALError.Create("LinkAlreadyPart",
                                $"#{Context.From.Id} уже часть #{parent.ToId}: у задачи один родитель");
                            return Failed;
                        }
                    }
                    // relates links carry no order, so only part_of and depends_on go through the
                    // cycle search. That search treats both kinds as one directed graph from
                    // FromId to ToId.
                    if (InitObject.Kind != "relates")
                    {
                        var adjacency = Context.GraphLinks.ToLookup(x => x.FromId, x => x.ToId);
                        // Путь to → from по уже существующим рёбрам: если такой есть, добавленное
                        // ребро from → to сомкнёт кольцо
                        var cameBy = new Dictionary<long, long> { [Context.To.Id] = Context.To.Id };
                        var queue = new Queue<long>(new[] { Context.To.Id });
                        // The breadth-first walk stops as soon as From has been reached, or when
                        // nothing is left to visit.
                        while (queue.Count > 0 && !cameBy.ContainsKey(Context.From.Id))
                        {
                            var current = queue.Dequeue();
                            // ToLookup yields an empty sequence for an id with no outgoing links.
                            // The filter is applied while the loop runs, so a target listed twice
                            // is queued only once.
                            foreach (var target in adjacency[current].Where(target => !cameBy.ContainsKey(target)))
                            {
                                cameBy[target] = current;
                                queue.Enqueue(target);
                            }
                        }
                        if (cameBy.ContainsKey(Context.From.Id))
                        {
                            // The path is rebuilt backwards from From. With existing links 5→7 and
                            // 7→3 and a new link 3→5, cameBy holds 7 from 5 and 3 from 7. The path
                            // grows from [3] to [7,3] to [5,7,3], and the message reads "#3 → #5 →
                            // #7 → #3".
                            var path = new List<long> { Context.From.Id };
                            while (path[0] != Context.To.Id)
                            {
                                path.Insert(0, cameBy[path[0]]);
                            }
                            Error = SAL.Abstractions.SALError.Create("LinkCycle",
                                $"Связь замкнёт кольцо: #{Context.From.Id} → {string.Join(" → ", path.Select(id => $"#{id}"))}");
                            return Failed;
                        }
                    }
                    return LinkAdd;
                },
            };
            return stage;
        }

        public CRUDAdd<IssueLinkEntity> LinkAdd()
        {
            var stage = new CRUDAdd<IssueLinkEntity>("Добавляем связь")
            {
                GetData = (stage) => new IssueLinkEntity
                {
                    FromId = InitObject.FromId,
                    ToId = InitObject.ToId,
                    Kind = InitObject.Kind,
                    AuthId = long.TryParse(Session["AuthId"]?.ToString(), out var authId)
                        ? authId : (long?)null,
                },
                GetNextStage = (result) =>
                {
                    // The history stages read ids and kind from the stored link in Context.Link
                    // rather than from InitObject.
                    Context.Link = result.Model;
                    return HistoryFromAdd;
                },
            };
            return stage;
        }

        /// <summary>
        /// В журнал From: «вид связи #to»
        /// </summary>
        public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryFromAdd()
        {
            var stage = new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Журнал задачи From")
            {
                GetData = (stage) => new HubTasksHistoryAddInitObject
                {
                    IssueId = Context.Link.FromId,
                    Kind = "link",
                    Entries = new[] { new IssueHistoryEntity { Field = "Link", NewValue = $"{Context.Link.Kind} #{Context.Link.ToId}" } },
                },
                GetNextStage = (result) => HistoryToAdd,
            };
            return stage;
        }

        /// <summary>
        /// В журнал To: обратная сторона связи — «has_part #from», «blocks #from» либо «relates #from»
        /// </summary>
        public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryToAdd()
        {
            var stage = new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Журнал задачи To")
            {
                GetData = (stage) =>
                {
                    // inverse gives the kind as seen from the To side; for 3 depends_on 5, issue 5
                    // logs "blocks #3". The indexer finds a key for every stored kind, because
                    // PrepareData already limited Kind to these three values.
                    var inverse = new Dictionary<string, string>
                    {
                        ["part_of"] = "has_part",
                        ["depends_on"] = "blocks",
                        ["relates"] = "relates",
                    };
                    return new HubTasksHistoryAddInitObject
                    {
                        IssueId = Context.Link.ToId,
                        Kind = "link",
                        Entries = new[] { new IssueHistoryEntity { Field = "Link", NewValue = $"{inverse[Context.Link.Kind]} #{Context.Link.FromId}" } },
                    };
                },
                GetNextStage = (result) => Success,
            };
            return stage;
        }
    }
}
