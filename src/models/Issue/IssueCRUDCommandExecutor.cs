/*
 * Dispatches Issue CRUD commands and maps their JSON to calls on one repository. ExecuteAsync
 * validates the command, then picks a method by the action name. Each method reads its arguments
 * from the command JObject and awaits a repository call. The reply shape depends on the method:
 * most put the repository value under "result", the two paged queries return "items" and "total",
 * and the delete methods return an empty object. ConfigAsync is the one method that does not touch
 * the repository; it serializes IssueConfig.Value, the same configuration the base class receives.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;

namespace CRUD.Models.Issue;

/// <summary>
/// Исполнитель команд CRUD Issue.
/// </summary>
public class IssueCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, IssueEntity, long> repository) : BaseModelValidation(IssueConfig.Value), ICRUDCommandExecutor
{
    /// <summary>
    /// Репозиторий доступа к данным.
    /// </summary>
    private readonly ICRUDDapperSimpleRepository<JObject, IssueEntity, long> repository = repository;

    /// <inheritdoc/>
    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        // Validation runs before the switch, so any command that ValidateCommand rejects throws
        // here and never reaches the repository.
        ValidateCommand(commandName, command);
        // A C# string switch compares names exactly and case-sensitively, so "add" falls through
        // to the HandlerNotConfigured exception just as an unknown action does.
        return commandName switch
        {
            "Add" => AddAsync(command),
            "AddList" => AddListAsync(command),
            "Delete" => DeleteAsync(command),
            "DeleteAll" => DeleteAllAsync(command),
            "DeleteList" => DeleteListAsync(command),
            "Get" => GetAsync(command),
            "GetAll" => GetAllAsync(command),
            "GetList" => GetListAsync(command),
            "QueryFilter" => QueryFilterAsync(command),
            "QueryFilterFirst" => QueryFilterFirstAsync(command),
            "QueryFilterSingle" => QueryFilterSingleAsync(command),
            "Update" => UpdateAsync(command),
            "UpdateList" => UpdateListAsync(command),
            "Config" => ConfigAsync(command),
            "QueryProperties" => QueryPropertiesAsync(command),
            _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Issue'"),
        };
    }

    /// <summary>
    /// Создает новую задачу.
    /// </summary>
    public async Task<JObject> AddAsync(JObject command)
    {
        // When ReturnProperties is absent, the array is null and the null-forgiving operator
        // passes that null to the repository. Otherwise each element becomes a string, so
        // ["Id","Title"] yields {"Id","Title"}.
        string?[]? returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // The model is rebuilt field by field, so keys outside this list, such as a client-sent
        // Id, are dropped. A missing key gives the type's default: no ProjectId sends 0, no
        // ContourOwned or NeedsBackMerge sends false, and a missing nullable field sends null.
        return JObject.FromObject(new
        {
            result = await repository.AddAsync(JObject.FromObject(new
            {
                ProjectId = command.Value<long>("ProjectId"),
                Title = command.Value<string>("Title"),
                Description = command.Value<string>("Description"),
                Kind = command.Value<string>("Kind"),
                Status = command.Value<string>("Status"),
                Branch = command.Value<string>("Branch"),
                Repositories = command.Value<JArray?>("Repositories"),
                ContourId = command.Value<long?>("ContourId"),
                ContourOwned = command.Value<bool>("ContourOwned"),
                AssigneeAuthId = command.Value<long?>("AssigneeAuthId"),
                ReviewerAuthId = command.Value<long?>("ReviewerAuthId"),
                ReleaseId = command.Value<long?>("ReleaseId"),
                NeedsBackMerge = command.Value<bool>("NeedsBackMerge"),
                Notes = command.Value<string>("Notes"),
                Changes = command.Value<JArray?>("Changes"),
                ArtifactChanges = command.Value<JArray?>("ArtifactChanges"),
                SnapshotAt = command.Value<DateTime?>("SnapshotAt"),
                CreatedBy = command.Value<string>("CreatedBy"),
                CreatedByAuthId = command.Value<long?>("CreatedByAuthId"),
                CreatedAt = command.Value<DateTime?>("CreatedAt"),
                UpdatedAt = command.Value<DateTime?>("UpdatedAt"),
            }), returnProperties!),
        });
    }

    /// <summary>
    /// Создает список объектов.
    /// </summary>
    public async Task<JObject> AddListAsync(JObject command)
    {
        // Read the same way as in AddAsync; a null array is forwarded as is.
        string?[]? returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Models must be present, because Select on a null source throws. An empty array sends an
        // empty array. The per-item field list repeats the one in AddAsync, so a new column has to
        // be added in both places.
        return JObject.FromObject(new
        {
            result = await repository.AddListAsync(command["Models"]!.Select(x => JObject.FromObject(new
        {
                    ProjectId = x.Value<long>("ProjectId"),
                    Title = x.Value<string>("Title"),
                    Description = x.Value<string>("Description"),
                    Kind = x.Value<string>("Kind"),
                    Status = x.Value<string>("Status"),
                    Branch = x.Value<string>("Branch"),
                    Repositories = x.Value<JArray?>("Repositories"),
                    ContourId = x.Value<long?>("ContourId"),
                    ContourOwned = x.Value<bool>("ContourOwned"),
                    AssigneeAuthId = x.Value<long?>("AssigneeAuthId"),
                    ReviewerAuthId = x.Value<long?>("ReviewerAuthId"),
                    ReleaseId = x.Value<long?>("ReleaseId"),
                    NeedsBackMerge = x.Value<bool>("NeedsBackMerge"),
                    Notes = x.Value<string>("Notes"),
                    Changes = x.Value<JArray?>("Changes"),
                    ArtifactChanges = x.Value<JArray?>("ArtifactChanges"),
                    SnapshotAt = x.Value<DateTime?>("SnapshotAt"),
                    CreatedBy = x.Value<string>("CreatedBy"),
                    CreatedByAuthId = x.Value<long?>("CreatedByAuthId"),
                    CreatedAt = x.Value<DateTime?>("CreatedAt"),
                    UpdatedAt = x.Value<DateTime?>("UpdatedAt"),
        })).ToArray(), returnProperties!),
        });
    }

    /// <summary>
    /// Читает задачу по идентификатору.
    /// </summary>
    public async Task<JObject> GetAsync(JObject command)
    {
        string?[]? returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // A missing Id reads as 0, and WithVersion defaults to false when it is absent or null.
        return JObject.FromObject(new
        {
            result = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, returnProperties!),
        });
    }

    /// <summary>
    /// Читает все объекты.
    /// </summary>
    public async Task<JObject> GetAllAsync(JObject command)
    {
        string?[]? returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // The limited overload is used only when Limit holds a number. For example, {"Limit":50}
        // calls GetAllAsync(50, ...), while an absent or null Limit calls the overload without a
        // limit.
        return JObject.FromObject(new
        {
            result = command.Value<int?>("Limit") is int limit ? await repository.GetAllAsync(limit, command.Value<bool?>("WithVersion") ?? false, returnProperties!) : await repository.GetAllAsync(command.Value<bool?>("WithVersion") ?? false, returnProperties!),
        });
    }

    /// <summary>
    /// Читает объекты по списку идентификаторов.
    /// </summary>
    public async Task<JObject> GetListAsync(JObject command)
    {
        string?[]? returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Ids is required, and each element is converted to long. An empty array is passed through
        // unchanged.
        return JObject.FromObject(new
        {
            result = await repository.GetListAsync(command["Ids"]!.Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, returnProperties!),
        });
    }

    /// <summary>
    /// Обновляет поля задачи.
    /// </summary>
    public async Task<JObject> UpdateAsync(JObject command)
    {
        string?[]? returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Model must be a JSON object or the cast throws. The Id is read from inside Model, not
        // from the top level of the command, and the whole Model object, Id included, is passed to
        // the repository.
        JObject model = (JObject)command["Model"]!;
        return JObject.FromObject(new
        {
            result = await repository.UpdateAsync(model.Value<long>("Id"), model, new UpdateOptions
            {
                Increment = (JObject?)command["Increment"],
                Filter = FilterNode.From(command["Filter"]),
                ExpectedVersion = command.Value<long?>("ExpectedVersion"),
                WithVersion = command.Value<bool?>("WithVersion") ?? false,
            }, returnProperties!),
        });
    }

    /// <summary>
    /// Обновляет объекты.
    /// </summary>
    public async Task<JObject> UpdateListAsync(JObject command)
    {
        string?[]? returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // ToArray forces the cast right away, so any non-object entry throws here before any
        // update runs. The ids are then taken from each model in the same order.
        JObject[] models = command["Models"]!.Cast<JObject>().ToArray();
        return JObject.FromObject(new
        {
            result = await repository.UpdateListAsync(models.Select(x => x.Value<long>("Id")).ToArray(), models, command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? (long?)null : x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, returnProperties!),
        });
    }

    /// <summary>
    /// Удаляет задачу по Id.
    /// </summary>
    public async Task<JObject> DeleteAsync(JObject command)
    {
        // A missing Id reads as 0. The reply is always an empty object, whatever the repository
        // does with that id.
        await repository.DeleteAsync(command.Value<long>("Id"));
        return new JObject();
    }

    /// <summary>
    /// Удаляет объекты по списку идентификаторов.
    /// </summary>
    public async Task<JObject> DeleteListAsync(JObject command)
    {
        // Ids is required, as in GetListAsync, and an empty array is forwarded.
        await repository.DeleteListAsync(command["Ids"]!.Select(x => x.Value<long>()).ToArray());
        return new JObject();
    }

    /// <summary>
    /// Удаляет все объекты.
    /// </summary>
    public async Task<JObject> DeleteAllAsync(JObject command)
    {
        // Only validation looks at the command here. The repository call takes no filter or ids.
        await repository.DeleteAllAsync();
        return new JObject();
    }

    /// <summary>
    /// Выполняет выборку по фильтру на языке SAL.Schema.
    /// </summary>
    public async Task<JObject> QueryFilterAsync(JObject command)
    {
        string?[]? returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Limit defaults to 100 and Offset to 0, so a bare command returns at most the first 100
        // matches. The tuple is returned as separate "items" and "total" keys, not as "result".
        // OrderBy is null when absent.
        var (items, total) = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? false, returnProperties!);
        return JObject.FromObject(new
        {
            items,
            total,
        });
    }

    /// <summary>
    /// Выполняет выборку выбранных свойств по фильтру на языке SAL.Schema.
    /// </summary>
    public async Task<JObject> QueryPropertiesAsync(JObject command)
    {
        // This method reads "Properties", not "ReturnProperties", and has no WithVersion flag.
        string?[]? properties = command["Properties"]?.Select(x => x.Value<string>())?.ToArray();
        // It uses the same paging defaults as QueryFilterAsync, 100 and 0, and the same
        // items/total reply.
        var (items, total) = await repository.QueryPropertiesAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, properties!);
        return JObject.FromObject(new
        {
            items,
            total,
        });
    }

    /// <summary>
    /// Выполняет выборку по фильтру на языке SAL.Schema.
    /// </summary>
    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
        string?[]? returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Default and WithVersion both fall back to false. Their effect is decided by the
        // repository; this method only forwards the flags along with the optional OrderBy.
        return JObject.FromObject(new
        {
            result = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProperties!),
        });
    }

    /// <summary>
    /// Выполняет выборку по фильтру на языке SAL.Schema.
    /// </summary>
    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
        string?[]? returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Unlike QueryFilterFirstAsync, no OrderBy is read or passed. Default and WithVersion fall
        // back to false.
        return JObject.FromObject(new
        {
            result = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProperties!),
        });
    }

    /// <summary>
    /// Возвращает конфигурацию модели.
    /// </summary>
    public async Task<JObject> ConfigAsync(JObject command) => JObject.FromObject(IssueConfig.Value);
}
