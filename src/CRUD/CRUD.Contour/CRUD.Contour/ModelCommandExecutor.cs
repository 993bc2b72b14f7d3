/*
 * Turns JSON commands for the Contour model into calls on a CRUD repository and wraps what comes
 * back into JSON. ExecuteAsync picks one method per command name. Each method reads its arguments
 * from the command JObject, awaits the repository, and returns a JObject holding Model, Models
 * (with TotalCount for filtered queries) or nothing for deletes. The repository from the primary
 * constructor is the only state, and every method shares it. Most methods also read
 * ReturnProperties into a string array and pass it as the last repository argument.
 */
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Conditions;

// Импортируем типы сборки.
using CRUD.Contour;

namespace CRUD.Contour
{
    /// <summary>
    /// Типизированный диспетчер команд CRUD-модели контуров.
    /// </summary>
    /// <param name="repository">Dapper-репозиторий.</param>
    public class ContourCRUDCommandExecutor
    (
        ICRUDDapperSimpleRepository<JObject, ContourEntity, long> repository
    ) : ICRUDCommandExecutor
    {
        #region Методы

        /// <summary>
        /// Выполняет типовую команду CRUD.
        /// </summary>
        /// <param name="commandName">Имя команды.</param>
        /// <param name="command">Параметры команды.</param>
        /// <returns>DTO с результатом.</returns>
        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            // Because ExecuteAsync is not async, an unknown name throws straight from this call
            // rather than returning a faulted task. Names are matched case-sensitively, so "add"
            // falls to the default arm.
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

                _ => throw SalError.CreateException
                (
                    "HandlerNotConfigured",
                    "Действие '" + commandName + "' не входит в Handlers модели 'Contour'"
                )
            };
        }

        /// <summary>
        /// Insert.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Скаляр и стандартные свойства объекта.</returns>
        public async Task<JObject> AddAsync(JObject command)
        {
            // If ReturnProperties is absent, the null-conditional leaves @return null, and null is
            // passed on. Each element is read with Value<string>().
            string[] @return = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

            // Only the ten listed fields are copied into a new JObject, so any other property in
            // the command, such as Id, never reaches the repository. A missing key yields the
            // type's default: 0 for ProjectId and ServerId, and null for strings and dates. The
            // insert result is returned under "Model".
            return JObject.FromObject(new
            {
                Model = await repository.AddAsync(JObject.FromObject(new
                {
                    ProjectId = command.Value<long>("ProjectId"),
                    ServerId = command.Value<long>("ServerId"),
                    Name = command.Value<string>("Name"),
                    Domain = command.Value<string>("Domain"),
                    Mode = command.Value<string>("Mode"),
                    Branch = command.Value<string>("Branch"),
                    AppVersion = command.Value<string>("AppVersion"),
                    Status = command.Value<string>("Status"),
                    CreatedAt = command.Value<System.DateTime?>("CreatedAt"),
                    UpdatedAt = command.Value<System.DateTime?>("UpdatedAt"),
                }), @return)
            });
        }

        /// <summary>
        /// Bulk-insert.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Скаляр и стандартные свойства объектов.</returns>
        public async Task<JObject> AddListAsync(JObject command)
        {
            // ReturnProperties is read the same way as in AddAsync and applies to every inserted
            // item.
            string[] @return = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

            // Each element of Models is reduced to the same ten fields as in AddAsync, keeping
            // input order. ToArray builds the whole batch before the repository is called. A
            // missing Models makes Select throw on a null source.
            return JObject.FromObject(new
            {
                Models = await repository.AddListAsync
                (
                    command["Models"].Select(x => JObject.FromObject(new
                    {
                        ProjectId = x.Value<long>("ProjectId"),
                        ServerId = x.Value<long>("ServerId"),
                        Name = x.Value<string>("Name"),
                        Domain = x.Value<string>("Domain"),
                        Mode = x.Value<string>("Mode"),
                        Branch = x.Value<string>("Branch"),
                        AppVersion = x.Value<string>("AppVersion"),
                        Status = x.Value<string>("Status"),
                        CreatedAt = x.Value<System.DateTime?>("CreatedAt"),
                        UpdatedAt = x.Value<System.DateTime?>("UpdatedAt"),
                    })).ToArray(),
                    @return
                )
            });
        }

        /// <summary>
        /// Get by PK.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Скаляр и стандартные свойства объекта.</returns>
        public async Task<JObject> GetAsync(JObject command)
        {
            // This reads ReturnProperties as an optional projection for the single record.
            string[] @return = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

            // A missing Id reads as 0 and is passed to the repository unchanged.
            return JObject.FromObject(new
            {
                Model = await repository.GetAsync(command.Value<long>("Id"), @return)
            });
        }

        /// <summary>
        /// Get all.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Скаляр и стандартные свойства объектов.</returns>
        public async Task<JObject> GetAllAsync(JObject command)
        {
            // The projection list is optional here, as in the other read methods.
            string[] @return = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Limit stays null when absent, unlike QueryFilterAsync, which defaults it to 100.
            int? limit = command.Value<int?>("Limit");

            // This picks the repository overload by whether Limit is present. For example,
            // {"Limit":10} calls GetAllAsync(10, @return), and {} calls GetAllAsync(@return).
            var result = limit.HasValue ? await repository.GetAllAsync(limit.Value, @return) : await repository.GetAllAsync(@return);

            // The records are returned under "Models".
            return JObject.FromObject(new
            {
                Models = result
            });
        }

        /// <summary>
        /// Get list.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Скаляр и стандартные свойства объектов.</returns>
        public async Task<JObject> GetListAsync(JObject command)
        {
            // This reads the optional projection for the listed records.
            string[] @return = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

            // Ids must be an array. Each element is converted to long, and the order is kept.
            return JObject.FromObject(new
            {
                Models = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), @return)
            });
        }

        /// <summary>
        /// Update by PK.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Скаляр и стандартные свойства.</returns>
        public async Task<JObject> UpdateAsync(JObject command)
        {
            // This reads the optional projection applied to the updated record.
            string[] @return = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // The explicit cast throws InvalidCastException if Model is not a JSON object. If
            // Model is missing, the next line fails on a null reference.
            var model = (JObject)command["Model"];

            // Id is read from inside Model, not from the command root. The whole Model, Id
            // included, is passed as the new values without the field filtering AddAsync does.
            return JObject.FromObject(new
            {
                Model = await repository.UpdateAsync(model.Value<long>("Id"), model, @return)
            });
        }

        /// <summary>
        /// Update list.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Скаляр и стандартные свойства.</returns>
        public async Task<JObject> UpdateListAsync(JObject command)
        {
            // This reads the optional projection applied to every updated record.
            string[] @return = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Cast<JObject> throws once it meets an item in Models that is not an object.
            var models = command["Models"].Cast<JObject>().ToArray();
            // ids is built in the same order as models, so ids[i] is the key for models[i].
            var ids = models.Select(x => x.Value<long>("Id")).ToArray();

            // The repository receives the keys and the full model objects as parallel arrays.
            return JObject.FromObject(new
            {
                Models = await repository.UpdateListAsync(ids, models, @return)
            });
        }

        /// <summary>
        /// Delete by PK.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Пустой DTO.</returns>
        public async Task<JObject> DeleteAsync(JObject command)
        {
            // A missing Id reads as 0.
            await repository.DeleteAsync(command.Value<long>("Id"));

            // An empty object is returned whatever the repository did, so callers get no count of
            // deleted rows.
            return new JObject();
        }

        /// <summary>
        /// Delete list.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Пустой DTO.</returns>
        public async Task<JObject> DeleteListAsync(JObject command)
        {
            // Ids is converted the same way as in GetListAsync.
            await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());

            // An empty object is returned, as in DeleteAsync.
            return new JObject();
        }

        /// <summary>
        /// Delete all.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Пустой DTO.</returns>
        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            // The command's contents are ignored, so no parameter limits what is deleted.
            await repository.DeleteAllAsync();

            // An empty object is returned, as for the other deletes.
            return new JObject();
        }

        /// <summary>
        /// Query filter.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Объекты и общее число подходящих записей.</returns>
        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            // The filter falls back to an empty ConditionGroup, OrderBy to null, Limit to 100 and
            // Offset to 0. For example, {"Offset":200} asks for up to 100 records starting at 200.
            string[] @return = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

            (var models, int count) = await repository.QueryFilterAsync
            (
                command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(),
                command["OrderBy"]?.ToObject<OrderBy>(),
                command.Value<int?>("Limit") ?? 100,
                command.Value<int?>("Offset") ?? 0,
                @return
            );

            // TotalCount is the second element of the tuple the repository returns, separate from
            // how many Models are on this page.
            return JObject.FromObject(new
            {
                Models = models,
                TotalCount = count,
            });
        }

        /// <summary>
        /// Query filter first.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Скаляр и стандартные свойства объекта.</returns>
        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            // Filter and OrderBy fall back as in QueryFilterAsync. Default is read as false when
            // absent.
            string[] @return = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

            // The chosen record is returned under "Model".
            return JObject.FromObject(new
            {
                Model = await repository.QueryFilterFirstAsync
                (
                    command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(),
                    command["OrderBy"]?.ToObject<OrderBy>(),
                    command.Value<bool?>("Default") ?? false,
                    @return
                )
            });
        }

        /// <summary>
        /// Query filter single.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Скаляр и стандартные свойства объекта.</returns>
        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            // Unlike QueryFilterFirstAsync, no OrderBy is read or passed.
            string[] @return = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

            // The filter and the Default flag fall back as in QueryFilterFirstAsync.
            return JObject.FromObject(new
            {
                Model = await repository.QueryFilterSingleAsync
                (
                    command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(),
                    command.Value<bool?>("Default") ?? false,
                    @return
                )
            });
        }

        /// <summary>
        /// Query SQL.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>Объекты из выполненного SQL-запроса.</returns>
        public async Task<JObject> QuerySqlAsync(JObject command)
        {
            // This reads the optional projection for the query's rows.
            string[] @return = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

            // The Query string is passed to the repository as given. A missing key passes null.
            return JObject.FromObject(new
            {
                Models = await repository.QuerySqlAsync(command.Value<string>("Query"), @return)
            });
        }

        /// <summary>
        /// Возвращает типизированную конфигурацию модели CRUD.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <returns>JSON-конфигурация модели CRUD.</returns>
        public async Task<JObject> ConfigAsync(JObject command)
        {
            // No await is present, so the method finishes synchronously. The command is ignored,
            // and the result is the serialized ContourConfig.Value.
            return JObject.FromObject(ContourConfig.Value);
        }

        #endregion
    }
}
