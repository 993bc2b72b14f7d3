/*
 * Runs the Release model's CRUD actions against a repository keyed by long ids. ExecuteAsync
 * validates the command against ReleaseConfig.Value, then dispatches on the action name to one
 * method. Each method reads its parameters from the command JSON, calls the matching repository
 * method, and wraps the result under Model or Models; QueryFilter adds TotalCount, and the delete
 * actions return an empty object. Most actions take an optional ReturnProperties list of names
 * that is passed through to the repository. Validation runs only in ExecuteAsync, so calling an
 * action method directly skips it.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CRUD.Models.Release
{
    public class ReleaseCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
    {
        /// <summary>
        /// Used by every action except Config; its key type is long, which matches the Id and Ids
        /// values read from commands.
        /// </summary>
        private readonly ICRUDDapperSimpleRepository<JObject, ReleaseEntity, long> repository;
        /// <summary>
        /// The base class keeps this configuration, and ValidateCommand checks commands against it.
        /// </summary>
        public ReleaseCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, ReleaseEntity, long> repository) : base(ReleaseConfig.Value)
        {
            this.repository = repository;
        }
        
            public Task<JObject> ExecuteAsync(string commandName, JObject command)
            {   
                // Validation happens before dispatch, so an unknown action name reaches the
                // default arm only if ValidateCommand returns normally for it.
                ValidateCommand(commandName, command); 
                // ExecuteAsync is not async, so a validation error or the default-arm exception is
                // thrown directly rather than returned as a faulted task. Inside the awaiting
                // handlers, both still surface at the await.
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
                    _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Release'")
                };
            }
            
            /// <summary>
            /// Добавление записи в таблицу 'Releases'. Параметры: 'ProjectId' (long), 'Version' (string), 'Branch' (string), 'Layers' (array), 'Core' (object), 'Images' (array), 'Adapters' (array), 'Repositories' (array), 'Status' (string), 'Changes' (array), 'ArtifactChanges' (array), 'Migrations' (object), 'Tasks' (array), 'Notes' (string), 'Instruction' (string), 'Failure' (string), 'OperationId' (long), 'ProcessId' (long), 'LogName' (string), 'CreatedBy' (string), 'CreatedAt' (DateTime), 'BuiltAt' (DateTime), 'ApprovedBy' (string), 'ApprovedAt' (DateTime), 'ReleasedAt' (DateTime), 'MergedAt' (DateTime).
            /// </summary>
            public async Task<JObject> AddAsync(JObject command)
            {
                // If the key is absent, the list stays null and is passed on as null; otherwise
                // each element is converted to a string in order.
                var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
                // Value<T> returns the type's default for a missing key. A missing ProjectId
                // therefore becomes 0, while missing nullable fields become null. Serializing the
                // anonymous object keeps null members as explicit null properties, so the
                // repository receives every column key.
                return JObject.FromObject(new
                {
                
                    Model = 
                    await repository.AddAsync(JObject.FromObject(new
                    {
                        ProjectId = command.Value<long>("ProjectId"),
                        Version = command.Value<string>("Version"),
                        Branch = command.Value<string>("Branch"),
                        Layers = command.Value<JArray>("Layers"),
                        Core = command.Value<JObject>("Core"),
                        Images = command.Value<JArray>("Images"),
                        Adapters = command.Value<JArray>("Adapters"),
                        Repositories = command.Value<JArray>("Repositories"),
                        Branches = command.Value<JArray>("Branches"),
                        Conflict = command.Value<JObject>("Conflict"),
                        Status = command.Value<string>("Status"),
                        Changes = command.Value<JArray>("Changes"),
                        ArtifactChanges = command.Value<JArray>("ArtifactChanges"),
                        Migrations = command.Value<JObject>("Migrations"),
                        Tasks = command.Value<JArray>("Tasks"),
                        Notes = command.Value<string>("Notes"),
                        Instruction = command.Value<string>("Instruction"),
                        Failure = command.Value<string>("Failure"),
                        OperationId = command.Value<long?>("OperationId"),
                        ProcessId = command.Value<long?>("ProcessId"),
                        LogName = command.Value<string>("LogName"),
                        CreatedBy = command.Value<string>("CreatedBy"),
                        CreatedAt = command.Value<DateTime?>("CreatedAt"),
                        BuiltAt = command.Value<DateTime?>("BuiltAt"),
                        ApprovedBy = command.Value<string>("ApprovedBy"),
                        ApprovedAt = command.Value<DateTime?>("ApprovedAt"),
                        ReleasedAt = command.Value<DateTime?>("ReleasedAt"),
                        MergedAt = command.Value<DateTime?>("MergedAt"),
                    }),
                    returnProperties)
                });
            }
            
            /// <summary>
            /// Добавление набора записей в таблицу 'Releases'. Параметры: 'ProjectId' (long), 'Version' (string), 'Branch' (string), 'Layers' (array), 'Core' (object), 'Images' (array), 'Adapters' (array), 'Repositories' (array), 'Status' (string), 'Changes' (array), 'ArtifactChanges' (array), 'Migrations' (object), 'Tasks' (array), 'Notes' (string), 'Instruction' (string), 'Failure' (string), 'OperationId' (long), 'ProcessId' (long), 'LogName' (string), 'CreatedBy' (string), 'CreatedAt' (DateTime), 'BuiltAt' (DateTime), 'ApprovedBy' (string), 'ApprovedAt' (DateTime), 'ReleasedAt' (DateTime), 'MergedAt' (DateTime).
            /// </summary>
            public async Task<JObject> AddListAsync(JObject command)
            {
                var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
                // Models must be present, because it is read without a null check. Each element is
                // mapped field by field, as in AddAsync, and the results are collected into an
                // array before the single repository call.
                return JObject.FromObject(new
                {
                
                    Models = 
                    await repository.AddListAsync(
                    
                        command["Models"].Select(x => JObject.FromObject(new
                        {
                            ProjectId = x.Value<long>("ProjectId"),
                            Version = x.Value<string>("Version"),
                            Branch = x.Value<string>("Branch"),
                            Layers = x.Value<JArray>("Layers"),
                            Core = x.Value<JObject>("Core"),
                            Images = x.Value<JArray>("Images"),
                            Adapters = x.Value<JArray>("Adapters"),
                            Repositories = x.Value<JArray>("Repositories"),
                            Branches = x.Value<JArray>("Branches"),
                            Conflict = x.Value<JObject>("Conflict"),
                            Status = x.Value<string>("Status"),
                            Changes = x.Value<JArray>("Changes"),
                            ArtifactChanges = x.Value<JArray>("ArtifactChanges"),
                            Migrations = x.Value<JObject>("Migrations"),
                            Tasks = x.Value<JArray>("Tasks"),
                            Notes = x.Value<string>("Notes"),
                            Instruction = x.Value<string>("Instruction"),
                            Failure = x.Value<string>("Failure"),
                            OperationId = x.Value<long?>("OperationId"),
                            ProcessId = x.Value<long?>("ProcessId"),
                            LogName = x.Value<string>("LogName"),
                            CreatedBy = x.Value<string>("CreatedBy"),
                            CreatedAt = x.Value<DateTime?>("CreatedAt"),
                            BuiltAt = x.Value<DateTime?>("BuiltAt"),
                            ApprovedBy = x.Value<string>("ApprovedBy"),
                            ApprovedAt = x.Value<DateTime?>("ApprovedAt"),
                            ReleasedAt = x.Value<DateTime?>("ReleasedAt"),
                            MergedAt = x.Value<DateTime?>("MergedAt"),
                        }))
                        .ToArray()
                    ,
                    returnProperties)
                });
            }
            
            /// <summary>
            /// Получить информацию из таблицы 'Releases' по ID. Параметры: 'WithVersion' (bool), 'Id' (long).
            /// </summary>
            public async Task<JObject> GetAsync(JObject command)
            {
                // A missing Id reads as 0 and WithVersion defaults to false; for example, {"Id":5}
                // calls GetAsync(5, false, null).
                var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
                return JObject.FromObject(new
                {
                
                    Model = 
                    await repository.GetAsync(
                    
                        command.Value<long>("Id"),
                        command.Value<bool?>("WithVersion")??false
                    
                    
                    ,
                    returnProperties)
                });
            }
            
            /// <summary>
            /// Получить информацию из таблицы 'Releases'. Параметры: 'WithVersion' (bool), 'Limit' (int).
            /// </summary>
            public async Task<JObject> GetAllAsync(JObject command)
            {
                var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
                var withVersion = command.Value<bool?>("WithVersion")??false;
                // The limited overload is used only when Limit holds an integer; a missing key
                // gives null and fails the pattern. For example, {"Limit":10} calls
                // GetAllAsync(10, false, returnProperties), and {} calls GetAllAsync(false,
                // returnProperties).
                return JObject.FromObject(new
                {
                
                    Models = 
                     
                    command.Value<int?>("Limit") is int _l ?
                    
                        await repository.GetAllAsync(_l, withVersion, returnProperties) :
                        await repository.GetAllAsync(withVersion, returnProperties)
                });
            }
            
            /// <summary>
            /// Получить информацию из таблицы 'Releases' по списку ID. Параметры: 'WithVersion' (bool), 'Ids' (array).
            /// </summary>
            public async Task<JObject> GetListAsync(JObject command)
            {
                var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
                // Ids must be present. Each element is converted to long and passed in order, with
                // duplicates kept as they are.
                return JObject.FromObject(new
                {
                
                    Models = 
                     await repository.GetListAsync(
                    
                        command["Ids"].Select(x => x.Value<long>()).ToArray(),
                        command.Value<bool?>("WithVersion")??false
                    
                    
                    
                    ,
                    returnProperties)
                });
            }
            
            /// <summary>
            /// Обновление данных в таблице 'Releases' по ID. Параметры: 'ExpectedVersion' (long), 'Increment' (object), 'Model' (object), 'Filter' (object), 'WithVersion' (bool).
            /// </summary>
            public async Task<JObject> UpdateAsync(JObject command)
            {
                var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
                // The record id comes from Model.Id, not from a top-level Id, and the whole Model
                // object, including Id, is passed as the data. A missing Model makes the Id read
                // throw. A missing Increment casts to null, and a missing ExpectedVersion stays
                // null.
                return JObject.FromObject(new
                {
                
                    Model = 
                    await repository.UpdateAsync(
                    
                        ((JObject)command["Model"]).Value<long>("Id"),
                        (JObject)command["Model"],
                        new UpdateOptions
                        {
                            Increment = (JObject)command["Increment"],
                            Filter = FilterNode.From(command["Filter"]),
                            ExpectedVersion = command.Value<long?>("ExpectedVersion"),
                            WithVersion = command.Value<bool?>("WithVersion")??false,
                        }
                    
                    
                    ,
                    returnProperties)
                });
            }
            
            /// <summary>
            /// Обновление набора данных в таблице 'Releases' по списку ID. Параметры: 'ExpectedVersions' (array), 'WithVersion' (bool), 'Models' (array).
            /// </summary>
            public async Task<JObject> UpdateListAsync(JObject command)
            {
                var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
                
                // Every element of Models must be a JSON object; Cast fails during ToArray if one
                // is not.
                var Models = command["Models"].Cast<JObject>().ToArray();
                // Ids are built from the same array in the same order, so Ids[i] always pairs with
                // Models[i].
                var Ids = Models.Select(x => x.Value<long>("Id")).ToArray();
                
                // ExpectedVersions is optional; JSON null entries become null and the others
                // become long, so positions line up with Models. For example, Models
                // [{Id:1},{Id:2}] with ExpectedVersions [3,null] gives Ids [1,2] and versions
                // [3,null].
                return JObject.FromObject(new
                {
                
                    Models = 
                     await repository.UpdateListAsync(
                    
                        Ids, Models,
                        
                        command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? null : (long?)x.Value<long>())?.ToArray(),
                        command.Value<bool?>("WithVersion")??false
                    
                    
                    ,
                    returnProperties)
                });
            }
            
            /// <summary>
            /// Удаление записи в таблице 'Releases' по ID. Параметры: 'Id' (long).
            /// </summary>
            public async Task<JObject> DeleteAsync(JObject command)
            {   
                 // A missing Id reads as 0 and is still passed to the repository.
                 await repository.DeleteAsync(
                    
                    command.Value<long>("Id")
                 );
                 // The response carries no data, so callers always get {} once the delete
                 // completes.
                 return new JObject();
            }
            
            /// <summary>
            /// Удаление набора записей в таблицу 'Releases' по списку ID. Параметры: 'Ids' (array).
            /// </summary>
            public async Task<JObject> DeleteListAsync(JObject command)
            {   
                 // Ids must be present; its elements are converted to long in order.
                 await repository.DeleteListAsync(
                    
                    command["Ids"].Select(x => x.Value<long>()).ToArray()
                 );
                 return new JObject();
            }
            
            /// <summary>
            /// Удаление всех записей в таблице 'Releases'.
            /// </summary>
            public async Task<JObject> DeleteAllAsync(JObject command)
            {   
                 // Nothing from the command is read here, so any filter or ids in it have no
                 // effect on what is deleted.
                 await repository.DeleteAllAsync();
                 return new JObject();
            }
            
            /// <summary>
            /// Запрос данных из таблицы 'Releases'. Параметры: 'Filter' (object), 'WithVersion' (bool), 'OrderBy' (object), 'Limit' (int), 'Offset' (int).
            /// </summary>
            public async Task<JObject> QueryFilterAsync(JObject command)
            {
                var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
                // Limit defaults to 100 and Offset to 0, so {"Offset":200} asks for up to 100 rows
                // starting after the first 200. OrderBy is deserialized only when the key is
                // present and is null otherwise.
                var (Models, TotalCount) = await repository.QueryFilterAsync(
                    
                        FilterNode.From(command["Filter"]),
                        command["OrderBy"]?.ToObject<OrderBy>(),
                        command.Value<int?>("Limit")??100,
                        command.Value<int?>("Offset")??0,
                        command.Value<bool?>("WithVersion")??false
                    
                    
                    ,
                    returnProperties);

                // The deconstructed names become the JSON property names, giving {"Models": [...],
                // "TotalCount": n}.
                return JObject.FromObject(new { Models, TotalCount });
            }
            
            /// <summary>
            /// Запрос данных из таблицы 'Releases'. Возвращает первую запись или значения по умолчанию для типов записей модели 'Release'. Параметры: 'Filter' (object), 'WithVersion' (bool), 'OrderBy' (object), 'Default' (bool).
            /// </summary>
            public async Task<JObject> QueryFilterFirstAsync(JObject command)
            {
                var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
                // Unlike QueryFilterAsync, no Limit or Offset is sent. Default and WithVersion
                // both default to false and are passed in that order after the filter and
                // ordering.
                return JObject.FromObject(new
                {
                    Model = await repository.QueryFilterFirstAsync(
                    
                        FilterNode.From(command["Filter"]),
                        command["OrderBy"]?.ToObject<OrderBy>(),
                        command.Value<bool?>("Default")??false,
                        command.Value<bool?>("WithVersion")??false
                    
                    
                    ,
                    returnProperties)
                });
            }
            
            /// <summary>
            /// Запрос данных из таблицы 'Releases'. Возвращает одну запись или значения по умолчанию для типов записей модели 'Release'. Параметры: 'Filter' (object), 'WithVersion' (bool), 'Default' (bool).
            /// </summary>
            public async Task<JObject> QueryFilterSingleAsync(JObject command)
            {
                var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
                // Takes no OrderBy, unlike QueryFilterFirstAsync; the filter, the Default flag and
                // WithVersion are the only inputs besides ReturnProperties.
                return JObject.FromObject(new
                {
                    Model = await repository.QueryFilterSingleAsync(
                    
                        FilterNode.From(command["Filter"]),
                        command.Value<bool?>("Default")??false,
                        command.Value<bool?>("WithVersion")??false
                    
                    
                    ,
                    returnProperties)
                });
            }
            
            /// <summary>
            /// Ignores the command and serializes ReleaseConfig.Value, the same configuration
            /// handed to the base class for validation. The result is not wrapped under Model, and
            /// there is no await, so the returned task is already complete.
            /// </summary>
            public async Task<JObject> ConfigAsync(JObject command)
            {
                return JObject.FromObject(ReleaseConfig.Value);
            }
        
    }
}
