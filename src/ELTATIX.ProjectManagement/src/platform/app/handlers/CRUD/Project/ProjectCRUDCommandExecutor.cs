/*
 * Runs the named actions of the Project CRUD model against a Dapper-based repository keyed by long
 * ids. ExecuteAsync maps an action name to one method. Each method reads its parameters from the
 * command JObject, calls the matching repository method, and wraps the outcome as a JObject under
 * Model, Models or TotalCount. Delete actions return an empty object. Most read and write actions
 * also forward an optional ReturnProperties list that names the columns the repository returns.
 */
using Database;
using Newtonsoft.Json.Linq;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.Infrastructure;

namespace CRUD.Project;

/// <summary>
/// Исполнитель команд CRUD-модели Project
/// </summary>
public class ProjectCRUDCommandExecutor : ICRUDCommandExecutor

{
    /// <summary>
    /// Holds the repository for Project rows; rows travel in and out as JObject, and ids are long.
    /// </summary>
    private readonly ICRUDDapperSimpleRepository<JObject, ProjectEntity, long> repository;

    public ProjectCRUDCommandExecutor(
        ICRUDDapperSimpleRepository<JObject, ProjectEntity, long> repository)
    {
        this.repository = repository;
    }

    /// <summary>
    /// Выполняет действие с входными данными
    /// </summary>
    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        // An unknown name throws HandlerNotConfigured directly from this non-async method instead
        // of returning a faulted task. Callers that await inside a try, like the handlers, still
        // catch it.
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
            _ => throw SalError.CreateException(
                    "HandlerNotConfigured",
                    $"Действие '{commandName}' не входит в Handlers модели 'Project'"
                )
        };
    }

    /// <summary>
    /// Действие Add
    /// </summary>
    public async Task<JObject> AddAsync(JObject command)
    {
        // Only Name, Description, CreatedAt and UpdatedAt are copied from the command, so any Id
        // or extra property sent by the caller is dropped. Missing keys become null values in the
        // model.
        var repositoryModel = JObject.FromObject(new
        {
            Name = command.Value<string>("Name"),
            Description = command.Value<string>("Description"),
            CreatedAt = command.Value<DateTime?>("CreatedAt"),
            UpdatedAt = command.Value<DateTime?>("UpdatedAt")
        });
        // When ReturnProperties is absent the expression yields null, and that null is passed on
        // to the repository despite the null-forgiving operator.
        var returningProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
        var result = new { Model = await repository.AddAsync(repositoryModel, returningProperties!) };
        return JObject.FromObject(result);
    }

    /// <summary>
    /// Действие AddList
    /// </summary>
    public async Task<JObject> AddListAsync(JObject command)
    {
        var returningProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
        // Each element of Models is reduced to the same four fields as a single Add, in array
        // order. A command without Models fails with a null dereference at the Select.
        var result = new { Models = await repository.AddListAsync(
            command["Models"]!.Select(
                x => JObject.FromObject(new
                {
                    Name = x.Value<string>("Name"),
                    Description = x.Value<string>("Description"),
                    CreatedAt = x.Value<DateTime?>("CreatedAt"),
                    UpdatedAt = x.Value<DateTime?>("UpdatedAt")
                })).ToArray(), returningProperties!) };
        return JObject.FromObject(result);
    }

    /// <summary>
    /// Действие Get
    /// </summary>
    public async Task<JObject> GetAsync(JObject command)
    {
        var returningProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
        // The id is read from the top level of the command, not from a nested Model.
        var id = command.Value<long>("Id");
        var result = new { Model = await repository.GetAsync(id, returningProperties!) };
        return JObject.FromObject(result);
    }

    /// <summary>
    /// Действие GetAll
    /// </summary>
    public async Task<JObject> GetAllAsync(JObject command)
    {
        var returningProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
        var limit = command.Value<int?>("Limit");
        // A Limit such as 20 selects the overload that caps the rows at 20. Without Limit the
        // overload with no cap is used.
        var result = new { Models = limit != null
            ? await repository.GetAllAsync(limit.Value, returningProperties!)
            : await repository.GetAllAsync(returningProperties!) };
        return JObject.FromObject(result);
    }

    /// <summary>
    /// Действие GetList
    /// </summary>
    public async Task<JObject> GetListAsync(JObject command)
    {
        var returningProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
        // Ids must be a JSON array; each element is converted to long before the list lookup.
        var result = new { Models = await repository.GetListAsync(
            command["Ids"]!.Select(x => x.Value<long>()).ToArray(), returningProperties!) };
        return JObject.FromObject(result);
    }

    /// <summary>
    /// Действие Update
    /// </summary>
    public async Task<JObject> UpdateAsync(JObject command)
    {
        var returningProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
        // Unlike Get, the id comes from inside Model. The whole Model object, Id included, is
        // handed to the repository as the update data.
        var model = (JObject)command["Model"]!;
        var id = model.Value<long>("Id");
        var result = new { Model = await repository.UpdateAsync(id, model, returningProperties!) };
        return JObject.FromObject(result);
    }

    /// <summary>
    /// Действие UpdateList
    /// </summary>
    public async Task<JObject> UpdateListAsync(JObject command)
    {
        var returningProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
        // Cast<JObject> throws if any element of Models is not a JSON object. ids is built in the
        // same order, so ids[i] belongs to models[i].
        var models = command["Models"]!.Cast<JObject>().ToArray();
        var ids = models.Select(x => x.Value<long>("Id")).ToArray();
        var result = new { Models = await repository.UpdateListAsync(ids, models!, returningProperties!) };
        return JObject.FromObject(result);
    }

    /// <summary>
    /// Действие Delete
    /// </summary>
    public async Task<JObject> DeleteAsync(JObject command)
    {
        var id = command.Value<long>("Id");
        await repository.DeleteAsync(id);
        // Delete actions publish an empty object, since nothing is returned from the repository.
        return new JObject();
    }

    /// <summary>
    /// Действие DeleteList
    /// </summary>
    public async Task<JObject> DeleteListAsync(JObject command)
    {
        await repository.DeleteListAsync(command["Ids"]!.Select(x => x.Value<long>()).ToArray());
        return new JObject();
    }

    /// <summary>
    /// Действие DeleteAll
    /// </summary>
    public async Task<JObject> DeleteAllAsync(JObject command)
    {
        // Takes no parameters from the command; the repository call covers the whole table.
        await repository.DeleteAllAsync();
        return new JObject();
    }

    /// <summary>
    /// Действие QueryFilter
    /// </summary>
    public async Task<JObject> QueryFilterAsync(JObject command)
    {
        var returningProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
        // A missing Filter becomes an empty ConditionGroup, and a missing OrderBy stays null.
        var filter = command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup();
        var orderBy = command["OrderBy"]?.ToObject<OrderBy>();
        // Defaults give the first page of 100 rows: with no Limit or Offset the call is
        // QueryFilterAsync(filter, null, 100, 0, ...).
        var limit = command.Value<int?>("Limit") ?? 100;
        var offset = command.Value<int?>("Offset") ?? 0;

        var (data, totalCount) = await repository.QueryFilterAsync(filter, orderBy, limit, offset, returningProperties!);
        // TotalCount is returned next to the page so a caller can work out how many pages exist.
        var result = new { Models = data, TotalCount = totalCount };
        return JObject.FromObject(result);
    }

    /// <summary>
    /// Действие QueryFilterFirst
    /// </summary>
    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
        var returningProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
        var filter = command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup();
        var orderBy = command["OrderBy"]?.ToObject<OrderBy>();
        // A missing Default flag is passed as false. Its effect is decided inside the repository.
        var isDefault = command.Value<bool?>("Default") ?? false;

        var result = new { Model = await repository.QueryFilterFirstAsync(filter, orderBy, isDefault, returningProperties!) };
        return JObject.FromObject(result);
    }

    /// <summary>
    /// Действие QueryFilterSingle
    /// </summary>
    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
        var returningProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
        var filter = command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup();
        // Takes no OrderBy, unlike QueryFilterFirst; otherwise the Filter and Default handling is
        // the same.
        var isDefault = command.Value<bool?>("Default") ?? false;

        var result = new { Model = await repository.QueryFilterSingleAsync(filter, isDefault, returningProperties!) };
        return JObject.FromObject(result);
    }

    /// <summary>
    /// Действие QuerySql
    /// </summary>
    public async Task<JObject> QuerySqlAsync(JObject command)
    {
        var returningProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
        var query = command.Value<string>("Query")!;
        var result = new { Models = await repository.QuerySqlAsync(query, returningProperties!) };
        return JObject.FromObject(result);
    }

    /// <summary>
    /// Действие Config
    /// </summary>
    public async Task<JObject> ConfigAsync(JObject command)
    {
        // Ignores the command and serialises the Project model configuration. Task.FromResult only
        // fits the synchronous value into the async signature.
        return JObject.FromObject(await Task.FromResult(ProjectConfig.Value));
    }
}
