/*
 * Adds repositories to a task that is in progress or under code review, creates the task branch in
 * each newly added repository, saves the merged list on the issue and records the change in its
 * history. Stages form a chain, each returning the next: Start, IssueGet, ParentLinkGet,
 * PrepareData, BranchesCreate, IssueUpdate, HistoryAdd, Success, with Failed as the end stage for
 * errors chosen along the way. All stages share state through Context: the issue and its version
 * from the read, the parent link, the before, added and merged repository lists, and the branches
 * the sub-process reports as created. The version read at the start guards the final update, so a
 * change to the issue in between ends in Failed.
 */
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.IssueHistory;
using CRUD.Models.IssueLink;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System;
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS;

[Process("Hub.Tasks.Repositories.Add")]
public class HubTasksRepositoriesAdd : BaseTypedProcess<
    HubTasksRepositoriesAddInitObject, HubTasksRepositoriesAddContext, HubTasksRepositoriesAddProcessResult>, IProcessScript
{
    public HubTasksRepositoriesAdd(JToken initObject, JObject session)
        : base(initObject, session) { }

    public override string Layer => "platform";

    public StartDefinition Start()
    {
        var stage = new StartDefinition("Start")
        {
            GetNextStage = () => IssueGet
        };
        return stage;
    }

    public EndDefinition Failed()
    {
        var stage = new EndDefinition("Failed")
        {
            GetData = stage => FailedResult(Error)
        };
        return stage;
    }

    public EndDefinition Success()
    {
        var stage = new EndDefinition("Success")
        {
            GetData = stage => SuccessResult(new HubTasksRepositoriesAddProcessResult
            {
                Repositories = Context.Repositories,
                Created = Context.Created
            })
        };
        return stage;
    }

    public CRUDGet<IssueEntity> IssueGet()
    {
        // The version is requested so that IssueUpdate patches only the same revision of the issue
        // that PrepareData checked.
        var stage = new CRUDGet<IssueEntity>("Получаем задачу")
        {
            GetData = stage => new CRUDGetRequest
            {
                Id = InitObject.IssueId,
                WithVersion = true
            },
            GetNextStage = result =>
            {
                Context.Issue = result.Model;
                Context.Version = result.Version;

                return ParentLinkGet;
            },
            GetNextErrorStage = () =>
            {
                // A missing issue is reported under the shared task-not-found code with the
                // requested id; any other error code makes this handler return null instead of
                // Failed.
                if (Error.Code == "EntityNotFound")
                {
                    Error = SALError.Create(HubTasksStartErrors.TaskNotFound, $"Задачи #{InitObject.IssueId} нет");
                    return Failed;
                }

                return null;
            }
        };
        return stage;
    }

    // часть работает в ветке родителя — у неё своей нет
    public CRUDQuerySingle<IssueLinkEntity> ParentLinkGet()
    {
        // Looks for a part_of link whose FromId is this issue; the request sets Default, and
        // PrepareData treats a null Model as the task having no parent.
        var stage = new CRUDQuerySingle<IssueLinkEntity>("Часть ли это другой задачи")
        {
            GetData = stage => new CRUDQuerySingleRequest
            {
                Filter = QB.Filter("And",
                    QB.Condition("long", "FromId", "Equal", InitObject.IssueId),
                    QB.Condition("string", "Kind", "Equal", "part_of")),
                Default = true
            },
            GetNextStage = result =>
            {
                Context.ParentLink = result.Model;

                return PrepareData;
            }
        };
        return stage;
    }

    public TransformDefinition PrepareData()
    {
        var stage = new TransformDefinition("Что подключаем")
        {
            GetNextStage = () =>
            {
                // к задаче не в работе подключить нечего
                if (Context.Issue.Status != "in_progress" && Context.Issue.Status != "code_review")
                {
                    Error = SALError.Create("TaskNotInWork",
                        $"#{Context.Issue.Id} в статусе {Context.Issue.Status}: репозиторий подключается к задаче в работе");
                    return Failed;
                }

                // Checked after the status, so a part that is not in work is reported as
                // TaskNotInWork rather than TaskIsPart.
                if (Context.ParentLink != null)
                {
                    Error = SALError.Create("TaskIsPart",
                        $"#{Context.Issue.Id} — часть #{Context.ParentLink.ToId} и работает в её ветке: подключайте репозиторий к #{Context.ParentLink.ToId}");
                    return Failed;
                }

                // A null stored list becomes an empty array. Requested names are deduplicated and
                // compared by exact, case-sensitive match; for example, Before [api, web] with a
                // request of [web, ui, ui] gives Added [ui].
                Context.Before = ((JToken)Context.Issue.Repositories)?.ToObject<string[]>() ?? [];
                Context.Added = (InitObject.Repositories ?? [])
                    .Distinct()
                    .Where(name => !Context.Before.Contains(name))
                    .ToArray();

                // повтор — нечего делать: процесс явно падает, в журнал не пишем
                if (Context.Added.Length == 0)
                {
                    // A null or empty request also ends here, because Added is then empty, and the
                    // message lists no names.
                    Error = SALError.Create("RepositoriesAlreadyAdded",
                        $"У #{Context.Issue.Id} уже есть: {string.Join(", ", InitObject.Repositories ?? [])}");
                    return Failed;
                }

                // Existing names keep their order and new ones follow in request order, so the
                // example above gives [api, web, ui].
                Context.Repositories = Context.Before.Concat(Context.Added).ToArray();

                return BranchesCreate;
            }
        };

        return stage;
    }

    // ветка создаётся только в реально добавленных репозиториях задачи
    public SubDefinition<HubCommonTasksBranchesCreateInitObject, HubCommonTasksBranchesCreateProcessResult> BranchesCreate()
    {
        var stage = new SubDefinition<HubCommonTasksBranchesCreateInitObject, HubCommonTasksBranchesCreateProcessResult>("Ветка задачи в коде")
        {
            GetData = stage => new HubCommonTasksBranchesCreateInitObject
            {
                IssueId = Context.Issue.Id,
                Repositories = Context.Added
            },
            GetNextStage = result =>
            {
                // Created comes from the sub-process result, and the history comment lists it
                // rather than Added.
                Context.Created = result.Created;

                return IssueUpdate;
            }
        };

        // Any error from branch creation ends the process before IssueUpdate, so the issue's
        // stored repository list is not changed.
        stage.GetNextErrorStage = () => Failed;

        return stage;
    }

    public CRUDUpdate<IssueEntity> IssueUpdate()
    {
        // The patch replaces the whole Repositories value with the merged list and carries the
        // version captured by IssueGet.
        var stage = new CRUDUpdate<IssueEntity>("Пишем репозитории задачи")
        {
            GetData = stage => CRUDPatch.Of<IssueEntity>(Context.Issue.Id)
                .Set(x => x.Repositories, JArray.FromObject(Context.Repositories))
                .ExpectedVersion(Context.Version),
            GetNextStage = result => HistoryAdd
        };

        stage.GetNextErrorStage = () =>
        {
            // A version conflict means the issue changed after it was read, and the process fails
            // instead of overwriting it; other errors make this handler return null.
            if (Error.Code == "VersionConflict")
                return Failed;

            return null;
        };

        return stage;
    }

    public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryAdd()
    {
        var stage = new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Пишем журнал")
        {
            GetData = stage => new HubTasksHistoryAddInitObject
            {
                IssueId = Context.Issue.Id,
                Kind = "repository",
                Entries =
                [
                    new IssueHistoryEntity
                    {
                        // One entry covers the whole list change; for example, OldValue is "api,
                        // web" and NewValue is "api, web, ui".
                        Field = "Repositories",
                        OldValue = string.Join(", ", Context.Before),
                        NewValue = string.Join(", ", Context.Repositories)
                    }
                ],
                // созданные ветки — отдельной строкой
                Comment = "Ветки: " + string.Join("; ", Context.Created)
            },
            GetNextStage = result => Success
        };

        return stage;
    }
}
