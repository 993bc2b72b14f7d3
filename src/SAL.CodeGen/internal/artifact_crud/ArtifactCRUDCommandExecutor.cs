/*
 * Maps Artifact CRUD action names onto a repository keyed by string. Each method turns a JSON
 * command into repository arguments and wraps the result in a JObject under Model, Models or
 * TotalCount. ExecuteAsync is the dispatch entry point and routes only GetAll, the three
 * QueryFilter variants and Config. The other public methods build their calls the same way but are
 * not reached through that switch. Every method that accepts ReturnProperties reads it as an
 * optional string array and passes null when it is absent.
 */
using CRUD.Artifact;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.API;
using SAL.CRUD.Core.Definitions;
namespace CRUD.Artifact
{
    public class ArtifactCRUDCommandExecutor : ICRUDCommandExecutor
    {
        /// <summary>
        /// This is the single data source for every action. Its string key is the type_name value,
        /// as GetAsync, UpdateAsync and DeleteAsync show.
        /// </summary>
        private readonly ICRUDDapperSimpleRepository<JObject, ArtifactEntity, string> repository;

        public ArtifactCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, ArtifactEntity, string> repository)
        {
            this.repository = repository;
        }

        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            // An action name outside the five arms throws HandlerNotConfigured, so a request for
            // Add or Delete fails here even though methods for them exist.
            return commandName switch
            {
                "GetAll" => GetAllAsync(command),

                "QueryFilter" => QueryFilterAsync(command),

                "QueryFilterFirst" => QueryFilterFirstAsync(command),

                "QueryFilterSingle" => QueryFilterSingleAsync(command),

                "Config" => ConfigAsync(command),
                _ => throw SalError.CreateException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Artifact'")
            };
        }


        /// <summary>
        /// Copies exactly twelve named fields from the command into a fresh object, so any other
        /// properties in the command are dropped before the repository receives them.
        /// </summary>
        public async Task<JObject> AddAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            return JObject.FromObject(new
            {
                Model = await repository.AddAsync(JObject.FromObject(new
                {
        type_name = (string)command.Value<string>("type_name")!,
        Project = (string)command.Value<string>("Project")!,
        Category = (string)command.Value<string>("Category")!,
        Branch = (string)command.Value<string>("Branch")!,
        Origin = (string)command.Value<string>("Origin")!,
        Source_Code = (string)command.Value<string>("Source_Code")!,
        Content_Sha256 = (string)command.Value<string>("Content_Sha256")!,
        Compile_Errors = command.Value<JArray>("Compile_Errors")!,
        Modify_Timestamp = (System.DateTime)command.Value<System.DateTime>("Modify_Timestamp")!,
        Source_Data = (JObject)command.Value<JObject>("Source_Data")!,
        Logical_Dependencies = (JObject)command.Value<JObject>("Logical_Dependencies")!,
        Layer = (string)command.Value<string>("Layer")!
                }), returnProperties),
            });
        }
        public async Task<JObject> AddListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            return JObject.FromObject(new
            {
                Models = await repository.AddListAsync(command["Models"]!
                .Select((x) => JObject.FromObject(new
                {
        type_name = (string)x.Value<string>("type_name")!,
        Project = (string)x.Value<string>("Project")!,
        Category = (string)x.Value<string>("Category")!,
        Branch = (string)x.Value<string>("Branch")!,
        Origin = (string)x.Value<string>("Origin")!,
        Source_Code = (string)x.Value<string>("Source_Code")!,
        Content_Sha256 = (string)x.Value<string>("Content_Sha256")!,
        Compile_Errors = (JArray)x.Value<JArray>("Compile_Errors")!,
        Modify_Timestamp = (System.DateTime)x.Value<System.DateTime>("Modify_Timestamp")!,
        Source_Data = (JObject)x.Value<JObject>("Source_Data")!,
        Logical_Dependencies = (JObject)x.Value<JObject>("Logical_Dependencies")!,
        Layer = (string)x.Value<string>("Layer")!
                }))
                .ToArray(), returnProperties),
            });
        }


        /// <summary>
        /// Reads the key from the command's top-level type_name field.
        /// </summary>
        public async Task<JObject> GetAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            return JObject.FromObject(new
            {
                Model = await repository.GetAsync((string)command.Value<string>("type_name"), returnProperties),
            });
        }
        public async Task<JObject> GetAllAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // An absent or null Limit selects the overload without a limit. For example, {"Limit":
            // 50} with no ReturnProperties calls GetAllAsync(50, null).
            var limit = command.Value<int?>("Limit");

            return JObject.FromObject(new
            {
                Models = limit.HasValue
                    ? await repository.GetAllAsync((int)limit, returnProperties) 
                    : await repository.GetAllAsync(returnProperties) 
            });
        }

        public async Task<JObject> GetListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Ids must be present as an array, and each element is read as a string key.
            return JObject.FromObject(new
            {
                Models = await repository.GetListAsync(command["Ids"]!.Select(x => x.Value<string>()).ToArray(), returnProperties),
            });
        }

        public async Task<JObject> UpdateAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Model must be a JSON object. The key passed to the repository is read from its own
            // type_name field rather than from a separate id property.
            var model = (JObject)command["Model"];
            return JObject.FromObject(new
            {
                Model = await repository.UpdateAsync(model.Value<string>("type_name"), model, returnProperties),
            });
        }
        public async Task<JObject> UpdateListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            var models = command["Models"]!.Cast<JObject>().ToArray();
            // ids is built in the same order as models, so position i in both arrays refers to the
            // same record.
            var ids = models.Select(x => x.Value<string>("type_name")).ToArray();
            return JObject.FromObject(new
            {
                Models = await repository.UpdateListAsync(ids, models, returnProperties),
            });
        }


        public async Task<JObject> DeleteAsync(JObject command)
        {
            await repository.DeleteAsync(command.Value<string>("type_name"));
            // The delete actions return an empty object because there is no data to report back.
            return new JObject();
        }
        public async Task<JObject> DeleteListAsync(JObject command)
        {
            await repository.DeleteListAsync(command["Ids"]!.Select(x => x.Value<string>()).ToArray());
            return new JObject();
        }
        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            // Calls DeleteAllAsync without taking any filter or ids from the command.
            await repository.DeleteAllAsync();
            return new JObject();
        }



        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // A missing Filter becomes an empty ConditionGroup, and a missing OrderBy stays null.
            // Limit defaults to 100 and Offset to 0, so {"Offset": 200} requests up to 100 models
            // starting at offset 200.
            var res = await repository.QueryFilterAsync
                (command["Filter"]?.ToObject<SAL.CRUD.Core.Implementations.Conditions.ConditionGroup>()
                ?? new SAL.CRUD.Core.Implementations.Conditions.ConditionGroup(),
            command["OrderBy"]?.ToObject<SAL.CRUD.Core.Implementations.Conditions.OrderBy>(),
            (int?)command.Value<int?>("Limit") ?? 100, (int?)command.Value<int?>("Offset") ?? 0, returnProperties);
            // TotalCount comes from the same repository call as the page, unpacked from its tuple.
            return JObject.FromObject(new
            {
                Models = res.models,
                TotalCount = res.totalCount,
            });
        }
        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Default falls back to false when omitted and is passed straight to the repository
            // together with the filter and ordering.
            return JObject.FromObject(new
            {
                Model = await repository.QueryFilterFirstAsync
                (command["Filter"]?.ToObject<SAL.CRUD.Core.Implementations.Conditions.ConditionGroup>()
                ?? new SAL.CRUD.Core.Implementations.Conditions.ConditionGroup(),
            command["OrderBy"]?.ToObject<SAL.CRUD.Core.Implementations.Conditions.OrderBy>(),
            (bool?)command.Value<bool?>("Default") ?? false, returnProperties),
            });
        }
        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Unlike QueryFilterFirstAsync, no OrderBy is read here. The filter and the Default
            // flag are all that shape the single-result query.
            return JObject.FromObject(new
            {
                Model = await repository.QueryFilterSingleAsync
                (command["Filter"]?.ToObject<SAL.CRUD.Core.Implementations.Conditions.ConditionGroup>()
                ?? new SAL.CRUD.Core.Implementations.Conditions.ConditionGroup(),
            (bool?)command.Value<bool?>("Default") ?? false, returnProperties),
            });
        }
        public async Task<JObject> QuerySqlAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            return JObject.FromObject(new
            {
                Models = await repository.QuerySqlAsync
                ((string)command.Value<string>("Query"), returnProperties),
            });
        }
        public async Task<JObject> ConfigAsync(JObject command)
        {
            // Returns ArtifactConfig.Value serialized to JSON, the same config that
            // ArtifactGetAllCommandHandler passes to its validation base. The method has no await,
            // so it completes synchronously.
            return JObject.FromObject(ArtifactConfig.Value);
        }


    }
}
