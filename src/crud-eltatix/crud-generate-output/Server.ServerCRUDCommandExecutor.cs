/*
 * Dispatches the "Server" model's CRUD actions by name to a repository keyed by long ids.
 * ExecuteAsync first calls the base class's ValidateCommand, which was built with
 * ServerConfig.Value, and then a switch picks one action method. Each method pulls its arguments
 * out of the raw JObject, fills in defaults, calls the repository and wraps the result under
 * "Found", under "Items", or returns an empty object. ReturnProperties, when present, becomes a
 * string array passed to the repository; when absent it stays null. ConfigAsync returns the model
 * configuration itself and never touches the repository.
 */
#pragma warning disable

namespace CRUD.Models.Server;

using System;
using System.Linq;
using System.Threading.Tasks;

using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;

using Newtonsoft.Json.Linq;

using SAL.Abstractions;
using SAL.Schema.Filters;

/// <summary>
/// Обработчик и роутер команд модели "Server".
/// </summary>
public class ServerCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
{
    /// <summary>
    /// The repository is typed with JObject payloads, ServerEntity rows and long keys; every action
    /// method except ConfigAsync goes through it.
    /// </summary>
    private readonly ICRUDDapperSimpleRepository<JObject, ServerEntity, long> repository;

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="ServerCRUDCommandExecutor" />.
    /// </summary>
    /// <param name="repository">Репозиторий.</param>
    public ServerCRUDCommandExecutor(
        ICRUDDapperSimpleRepository<JObject, ServerEntity, long> repository)
        : base(config: ServerConfig.Value)
    {
        this.repository = repository;
    }

    /// <inheritdoc/>
    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        // Validation runs before the switch, so a failing command throws before any repository
        // call. An unknown action name reaches the HandlerNotConfigured arm only if validation did
        // not throw first.
        this.ValidateCommand(commandName, command);
        // Each arm returns the action's task without awaiting it. Names are matched
        // case-sensitively, so "add" falls to the default arm and throws HandlerNotConfigured.
        return commandName switch
        {
            "Add" => this.AddAsync(command),
            "AddList" => this.AddListAsync(command),
            "Delete" => this.DeleteAsync(command),
            "DeleteAll" => this.DeleteAllAsync(command),
            "DeleteList" => this.DeleteListAsync(command),
            "Get" => this.GetAsync(command),
            "GetAll" => this.GetAllAsync(command),
            "GetList" => this.GetListAsync(command),
            "QueryFilter" => this.QueryFilterAsync(command),
            "QueryFilterFirst" => this.QueryFilterFirstAsync(command),
            "QueryFilterSingle" => this.QueryFilterSingleAsync(command),
            "Update" => this.UpdateAsync(command),
            "UpdateList" => this.UpdateListAsync(command),
            "Config" => this.ConfigAsync(command),
            _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Server'")
        };
    }

    /// <summary>
    /// Добавляет сущность.
    /// </summary>
    /// <param name="command">Команда.</param>
    /// <returns>Добавленные данные.</returns>
    public async Task<JObject> AddAsync(
        JObject command)
    {
        // A missing ReturnProperties key leaves this null; otherwise each element is read as a
        // string, so ["Id","Name"] becomes {"Id","Name"}. The same pattern recurs in every method
        // below that reads it.
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Only Name, Address, Description, CreatedAt and UpdatedAt are copied into the new model,
        // so any Id or extra key in the command is dropped, and a missing key becomes null. The
        // stored result is returned under "Found".
        return JObject.FromObject(new
        {
            Found = await this.repository.AddAsync(
                model: JObject.FromObject(new
                {
                    Name = command.Value<string>("Name"),
                    Address = command.Value<string>("Address"),
                    Description = command.Value<string>("Description"),
                    CreatedAt = command.Value<DateTime?>("CreatedAt"),
                    UpdatedAt = command.Value<DateTime?>("UpdatedAt")
                }),
                returnProperties: returnProperties)
        });
    }

    /// <summary>
    /// Добавляет список сущностей.
    /// </summary>
    /// <param name="command">Команда.</param>
    /// <returns>Добавленные данные.</returns>
    public async Task<JObject> AddListAsync(
        JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Each element of Models is reduced to the same five fields as in AddAsync, keeping the
        // input order. Models has no null guard here, unlike ReturnProperties, so the key must be
        // present. The repository result comes back under "Items".
        return JObject.FromObject(new
        {
            Items = await this.repository.AddListAsync(
                models: command["Models"]
                    .Select(x => JObject.FromObject(new
                    {
                        Name = x.Value<string>("Name"),
                        Address = x.Value<string>("Address"),
                        Description = x.Value<string>("Description"),
                        CreatedAt = x.Value<DateTime?>("CreatedAt"),
                        UpdatedAt = x.Value<DateTime?>("UpdatedAt")
                    }))
                    .ToArray(),
                returnProperties: returnProperties)
        });
    }


    /// <summary>
    /// Получает сущность.
    /// </summary>
    /// <param name="command">Команда.</param>
    /// <returns>Данные сущности.</returns>
    public async Task<JObject> GetAsync(
        JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // The Id is read from the top level of the command, and WithVersion defaults to false when
        // it is absent or null.
        return JObject.FromObject(new
        {
            Found = await this.repository.GetAsync(
                id: command.Value<long>("Id"),
                withVersion: command.Value<bool?>("WithVersion") ?? false,
                returnProperties: returnProperties)
        });
    }

    /// <summary>
    /// Получает список сущностей.
    /// </summary>
    /// <param name="command">Команда.</param>
    /// <returns>Данные сущности.</returns>
    public async Task<JObject> GetAllAsync(
        JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Limit is optional: without it the unbounded overload is used, and with it the limited
        // one, so {"Limit": 10} calls GetAllAsync(10, false, null).
        var limit = command.Value<int?>("Limit");
        var withVersion = command.Value<bool?>("WithVersion") ?? false;
        var items = limit == null
            ? await this.repository.GetAllAsync(withVersion, returnProperties)
            : await this.repository.GetAllAsync(limit.Value, withVersion, returnProperties);
        return JObject.FromObject(new
        {
            Items = items
        });
    }

    /// <summary>
    /// Получает список сущностей по списку идентификаторов.
    /// </summary>
    /// <param name="command">Команда.</param>
    /// <returns>Найденные данные.</returns>
    public async Task<JObject> GetListAsync(
        JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Ids are converted to longs in their given order; as with Models in AddListAsync, the key
        // has no null guard.
        var items = await this.repository.GetListAsync(
                ids: command["Ids"]
                    .Select(x => x.Value<long>())
                    .ToArray(),
                withVersion: command.Value<bool?>("WithVersion") ?? false,
                returnProperties: returnProperties);
        return JObject.FromObject(new
        {

            Items = items
        });
    }

    /// <summary>
    /// Обновляет сущность.
    /// </summary>
    /// <param name="command">Команда.</param>
    /// <returns>Обновленные данные.</returns>
    public async Task<JObject> UpdateAsync(
        JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // The Id comes from inside Model, not from the top level. Unlike AddAsync, the whole Model
        // object is passed on with every key it carries.
        var model = (JObject)command["Model"];
        // Increment, Filter, ExpectedVersion and WithVersion travel to the repository together in
        // one UpdateOptions; only WithVersion gets a default (false).
        var options = new UpdateOptions()
        {
            Increment = (JObject)command["Increment"],
            Filter = FilterNode.From(command["Filter"]),
            ExpectedVersion = command.Value<long?>("ExpectedVersion"),
            WithVersion = command.Value<bool?>("WithVersion") ?? false
        };
        return JObject.FromObject(new
        {
            Found = await this.repository.UpdateAsync(
                id: model.Value<long>("Id"),
                model: model,
                options: options,
                returnProperties: returnProperties)
        });
    }

    /// <summary>
    /// Обновляет список сущностей.
    /// </summary>
    /// <param name="command">Команда.</param>
    /// <returns>Обновленные данные.</returns>
    public async Task<JObject> UpdateListAsync(
        JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Every element of Models is cast to JObject, so a non-object element throws
        // InvalidCastException here.
        var models = command["Models"].Cast<JObject>().ToArray();
        // ids is built index for index from models, so ids[i] is the Id inside models[i].
        var ids = models.Select(x => x.Value<long>("Id")).ToArray();
        // ExpectedVersions is optional; JSON null entries are kept as null instead of being read
        // as numbers, so [5, null] becomes {5, null}.
        var expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type == Newtonsoft.Json.Linq.JTokenType.Null ? (long?)null : x.Value<long>())?.ToArray();
        return JObject.FromObject(new
        {
            Items = await this.repository.UpdateListAsync(
                ids: ids,
                models: models,
                expectedVersions: expectedVersions,
                withVersion: command.Value<bool?>("WithVersion") ?? false,
                returnProperties: returnProperties)
        });
    }

    /// <summary>
    /// Удаляет сущность.
    /// </summary>
    /// <param name="command">Команда.</param>
    /// <returns>Пустая команда.</returns>
    public async Task<JObject> DeleteAsync(
        JObject command)
    {
        // Only the top-level Id is read; other keys in the command are ignored.
        await this.repository.DeleteAsync(
            id: command.Value<long>("Id"));
        // An empty object signals completion; nothing about the deleted row is returned.
        return new JObject();
    }

    /// <summary>
    /// Удаляет сущности по списку идентификаторов.
    /// </summary>
    /// <param name="command">Команда.</param>
    /// <returns>Пустая команда.</returns>
    public async Task<JObject> DeleteListAsync(
        JObject command)
    {
        // Ids are converted to longs in order and must be present, as in GetListAsync.
        await this.repository.DeleteListAsync(
            ids: command["Ids"]
                .Select(x => x.Value<long>())
                .ToArray());
        return new JObject();
    }

    /// <summary>
    /// Удаляет все сущности.
    /// </summary>
    /// <param name="command">Команда.</param>
    /// <returns>Пустая команда.</returns>
    public async Task<JObject> DeleteAllAsync(
        JObject command)
    {
        // The command's contents are not read at all here.
        await this.repository.DeleteAllAsync();
        return new JObject();
    }

    /// <summary>
    /// Запрос отфильтрованной страницы сущностей
    /// </summary>
    /// <param name="command">Команда</param>
    /// <returns>Страница отфильтрованных сущностей</returns>
    public async Task<JObject> QueryFilterAsync(
        JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Paging defaults apply when keys are absent: {} queries with limit 100 and offset 0,
        // while {"Limit": 20, "Offset": 40} asks for the third page of 20. OrderBy is deserialized
        // only when present.
        var result = await this.repository.QueryFilterAsync(
            filter: FilterNode.From(command["Filter"]),
            orderBy: command["OrderBy"]?.ToObject<OrderBy>(),
            limit: command.Value<int?>("Limit") ?? 100,
            offset: command.Value<int?>("Offset") ?? 0,
            withVersion: command.Value<bool?>("WithVersion") ?? false,
            returnProperties: returnProperties);
        // Both the page Items and the repository's TotalCount are returned, so a caller can work
        // out how many pages remain.
        return JObject.FromObject(new
        {
            Items = result.Items,
            TotalCount = result.TotalCount
        });
    }

    /// <summary>
    /// Запрос первой найденной сущности
    /// </summary>
    /// <param name="command">Команда</param>
    /// <returns>Первая найденная сущность</returns>
    public async Task<JObject> QueryFilterFirstAsync(
        JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // The Default flag defaults to false and is passed to the repository as is; unlike
        // QueryFilterAsync there is no limit or offset.
        var entity = await this.repository.QueryFilterFirstAsync(
            filter: FilterNode.From(command["Filter"]),
            orderBy: command["OrderBy"]?.ToObject<OrderBy>(),
            @default: command.Value<bool?>("Default") ?? false,
            withVersion: command.Value<bool?>("WithVersion") ?? false,
            returnProperties: returnProperties);
        return JObject.FromObject(new
        {
            Found = entity
        });
    }

    /// <summary>
    /// Запрос единственной сущности
    /// </summary>
    /// <param name="command">Команда</param>
    /// <returns>Единственная найденная сущность</returns>
    public async Task<JObject> QueryFilterSingleAsync(
        JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Same argument handling as QueryFilterFirstAsync, but with no OrderBy argument.
        var entity = await this.repository.QueryFilterSingleAsync(
            filter: FilterNode.From(command["Filter"]),
            @default: command.Value<bool?>("Default") ?? false,
            withVersion: command.Value<bool?>("WithVersion") ?? false,
            returnProperties: returnProperties);
        return JObject.FromObject(new
        {
            Found = entity
        });
    }

    /// <summary>
    /// Custom command handler.
    /// </summary>
    /// <param name="command">Команда.</param>
    /// <returns>Config.</returns>
    public async Task<JObject> ConfigAsync(
        JObject command)
    {
        // The method contains no await, so it completes synchronously and returns the model
        // configuration serialized to JSON; the command is ignored.
        return JObject.FromObject(ServerConfig.Value);
    }
}
