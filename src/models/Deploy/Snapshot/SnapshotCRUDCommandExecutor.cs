using CRUD.Core.Implementations.Validation;
using CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;

namespace CRUD.Models.Snapshot
{
    public class SnapshotCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
    {
        private readonly ICRUDDapperSimpleRepository<JObject, SnapshotEntity, long> repository;

        public SnapshotCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, SnapshotEntity, long> repository) : base(SnapshotConfig.Value)
        {
            this.repository = repository;
        }

        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
			// Every action is validated against the model config before dispatch, Config included.
			ValidateCommand(commandName, command);

            // These names are the action strings the handlers send. Any other name throws
            // HandlerNotConfigured after validation has passed.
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
				_ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Snapshot'")
            };
        }

		/// <summary> Добавление объекта </summary>
		/// <param name="command"> Команда с данными объекта </param>
        public async Task<JObject> AddAsync(JObject command) 
        {
			// Only these fields are copied, so Id and any extra keys in the command are dropped. A
			// missing numeric key becomes 0 and a missing string becomes null. OperationId and
			// CreatedAt stay null when absent.
			var result = new
				{
					Result = await repository.AddAsync(JObject.FromObject(new
					{
						ServerId = command.Value<long>("ServerId"),
						ProjectId = command.Value<long>("ProjectId"),
						ContourId = command.Value<long>("ContourId"),
						Name = command.Value<string>("Name"),
						Databases = command.Value<JArray>("Databases"),
						SizeBytes = command.Value<long>("SizeBytes"),
						Status = command.Value<string>("Status"),
						Kind = command.Value<string>("Kind"),
						OperationId = command.Value<long?>("OperationId"),
						CreatedBy = command.Value<string>("CreatedBy"),
						CreatedAt = command.Value<DateTime?>("CreatedAt")
					}),
					command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray()
				)
			};
            return JObject.FromObject(result);
        }

		/// <summary> Множественное добавление объектов </summary>
		/// <param name="command"> Команда с массивом данных объектов </param>
        public async Task<JObject> AddListAsync(JObject command) 
        {
			// Models must be present. Each element is copied field by field, just like in
			// AddAsync. Without ReturnProperties the repository receives null.
			var result = new
				{
					Result = await repository.AddListAsync(
						command["Models"].Select(x => JObject.FromObject(new
						{
							ServerId = x.Value<long>("ServerId"),
							ProjectId = x.Value<long>("ProjectId"),
							ContourId = x.Value<long>("ContourId"),
							Name = x.Value<string>("Name"),
							Databases = x.Value<JArray>("Databases"),
							SizeBytes = x.Value<long>("SizeBytes"),
							Status = x.Value<string>("Status"),
							Kind = x.Value<string>("Kind"),
							OperationId = x.Value<long?>("OperationId"),
							CreatedBy = x.Value<string>("CreatedBy"),
							CreatedAt = x.Value<DateTime?>("CreatedAt")
						})).ToArray(),
						command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray()
					)
				};
            return JObject.FromObject(result);
        }

		/// <summary> Получение записи по коду </summary>
		/// <param name="command"> Команда с кодом записи </param>
        public async Task<JObject> GetAsync(JObject command) 
        {
			var result = new
				{
					Result = await repository.GetAsync(
						command.Value<long>("Id"),
						command.Value<bool?>("WithVersion") ?? false,
						command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray()
					)
				};
            return JObject.FromObject(result);
        }

		/// <summary> Получение всех записей </summary>
		/// <param name="command"> Команда для получения всех записей </param>
        public async Task<JObject> GetAllAsync(JObject command) 
        {
            // A missing Limit selects the overload that has no limit, so it does not mean a limit
            // of 0.
            var limit = command.Value<int?>("Limit");
            var withVersion = command.Value<bool?>("WithVersion") ?? false;
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            var result = new
                {
                    Result = limit.HasValue
                        ? await repository.GetAllAsync(limit.GetValueOrDefault(), withVersion, returnProperties)
                        : await repository.GetAllAsync(withVersion, returnProperties)
                };
            return JObject.FromObject(result);
        }

		/// <summary> Получение записей по списку кодов </summary>
		/// <param name="command"> Команда со списком кодов записей </param>
        public async Task<JObject> GetListAsync(JObject command) 
        {
			var result = new
				{
					Result = await repository.GetListAsync(
						command["Ids"].Select(x => x.Value<long>()).ToArray(),
						command.Value<bool?>("WithVersion") ?? false,
						command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray()
					)
				};
            return JObject.FromObject(result);
        }

		/// <summary> Обновление записи по коду </summary>
		/// <param name="command"> Команда для обновления записи по коду </param>
        public async Task<JObject> UpdateAsync(JObject command) 
        {
			// The record to change is picked by the model's own Id, so Model must be a JSON object
			// that contains Id.
			var model = (JObject)command["Model"];
			// Increment, Filter and ExpectedVersion are all optional. Absent keys reach the
			// repository as null, or as whatever FilterNode.From makes of a missing token.
			var options = new UpdateOptions
				{
					Increment = (JObject)command["Increment"],
					Filter = FilterNode.From(command["Filter"]),
					ExpectedVersion = command.Value<long?>("ExpectedVersion"),
					WithVersion = command.Value<bool?>("WithVersion") ?? false
				};

			var result = new
				{
					Result = await repository.UpdateAsync(
						model.Value<long>("Id"),
						model,
						options,
						command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray()
					)
				};
            return JObject.FromObject(result);
        }

		/// <summary>Обновление по списку кодов</summary>
		/// <param name="command">Одна команда с массивами Models и ExpectedVersions для обновления записей по коду</param>
        public async Task<JObject> UpdateListAsync(JObject command) 
        {
			// Every element of Models must be a JSON object or the cast throws. The ids below are
			// taken from the models in the same order.
			var models = command["Models"].Cast<JObject>().ToArray();
			var result = new
				{
					Result = await repository.UpdateListAsync(
						models.Select(x => x.Value<long>("Id")).ToArray(),
						models,
						command["ExpectedVersions"]?.Select(x => x.Type == Newtonsoft.Json.Linq.JTokenType.Null ? (long?)null : x.Value<long>())?.ToArray(),
						command.Value<bool?>("WithVersion") ?? false,
						command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray()
					)
				};
            return JObject.FromObject(result);
        }

		/// <summary> Удаление записи по коду </summary>
		/// <param name="command"> Команда с кодом записи </param>
        public async Task<JObject> DeleteAsync(JObject command) 
        {
            await repository.DeleteAsync(command.Value<long>("Id"));
            // Deletes always reply with an empty object rather than a Result field.
            return new JObject { };
        }

		/// <summary> Удаление записей по списку кодов </summary>
		/// <param name="command"> Команда со списком кодов записей </param>
        public async Task<JObject> DeleteListAsync(JObject command) 
        {
            await repository.DeleteListAsync(
                command["Ids"].Select(x => x.Value<long>()).ToArray()
						);
            return new JObject { };
        }

		/// <summary> Удаление всех записей </summary>
		/// <param name="command"> Команда для удаления всех записей </param>
        public async Task<JObject> DeleteAllAsync(JObject command) 
        {
            await repository.DeleteAllAsync();
            return new JObject { };
        }

		/// <summary> Запрос записей по условию </summary>
		/// <param name="command"> Команда с условием и пагинацией </param>
        public async Task<JObject> QueryFilterAsync(JObject command) 
		{
            // Limit defaults to 100 and Offset to 0. For example, Limit 100 with Offset 200 asks
            // for the third page.
            var (records, total) = await repository.QueryFilterAsync(
                FilterNode.From(command["Filter"]),
                command["OrderBy"]?.ToObject<OrderBy>(),
                command.Value<int?>("Limit") ?? 100,
                command.Value<int?>("Offset") ?? 0,
                command.Value<bool?>("WithVersion") ?? false,
                command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray()
            );
            // Total is returned next to the page so callers can page through the results. For
            // example, Total 250 with Limit 100 means three pages.
            return JObject.FromObject(new { Result = records, Total = total });
        }

		/// <summary> Первая запись по условию </summary>
		/// <param name="command"> Команда с условием </param>
        public async Task<JObject> QueryFilterFirstAsync(JObject command) 
        {
			var result = new
				{
					Result = await repository.QueryFilterFirstAsync(
						FilterNode.From(command["Filter"]),
						command["OrderBy"]?.ToObject<OrderBy>(),
						command.Value<bool?>("Default") ?? false,
						command.Value<bool?>("WithVersion") ?? false,
						command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray()
					)
				};
            return JObject.FromObject(result);
        }

		/// <summary> Единственная запись по условию </summary>
		/// <param name="command"> Команда с условием </param>
        public async Task<JObject> QueryFilterSingleAsync(JObject command) 
        {
			var result = new
				{
					Result = await repository.QueryFilterSingleAsync(
						FilterNode.From(command["Filter"]),
						command.Value<bool?>("Default") ?? false,
						command.Value<bool?>("WithVersion") ?? false,
						command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray()
					)
				};
            return JObject.FromObject(result);
        }

		/// <summary> Получение контракта CRUD-модели 'Snapshot' и команд </summary>
		/// <param name="command"> Команда для чтения контракта CRUD-модели 'Snapshot' и команд </param>
        public async Task<JObject> ConfigAsync(JObject command) => JObject.FromObject(SnapshotConfig.Value);
    }
}
