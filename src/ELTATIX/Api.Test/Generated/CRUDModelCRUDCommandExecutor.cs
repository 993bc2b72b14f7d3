/*
 * Runs named commands for the CRUDModel records against an injected repository that works on
 * JObject models with Int64 keys. ExecuteAsync maps a command name to one handler; each handler
 * reads its inputs from the command JObject, makes one repository call and wraps the result under
 * "Model", "Models" or "List" (plus "Total" for QueryFilter). Delete handlers return an empty
 * object instead. Most handlers first turn the optional "ReturnProperties" array into a string
 * array, or null when it is absent, and pass it to the repository to choose which fields come
 * back. Config returns the serialized CRUDModelConfig.Value and ignores the command.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.CRUD.Core.Implementations.Models;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CRUD.CRUDModel
{
    public class CRUDModelCRUDCommandExecutor : ICRUDCommandExecutor
    {
        private readonly ICRUDSimpleRepository<JObject, CRUDModelEntity, Int64> repository;

        public CRUDModelCRUDCommandExecutor(ICRUDSimpleRepository<JObject, CRUDModelEntity, Int64> repository)
        {
            this.repository = repository;
        }

        /// <summary>
        /// The switch compares strings exactly and case-sensitively, so "add" reaches the default
        /// branch. Because this method is not async, an unknown name throws here, before any task
        /// exists, rather than returning a faulted task. The exception carries the code
        /// "HandlerNotConfigured" and the command name.
        /// </summary>
        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            switch (commandName)
            {
                case "Add":
                return AddAsync(command);
                case "AddList":
                return AddListAsync(command);
                case "Delete":
                return DeleteAsync(command);
                case "DeleteAll":
                return DeleteAllAsync(command);
                case "DeleteList":
                return DeleteListAsync(command);
                case "Get":
                return GetAsync(command);
                case "GetAll":
                return GetAllAsync(command);
                case "GetList":
                return GetListAsync(command);
                case "QueryFilter":
                return QueryFilterAsync(command);
                case "QueryFilterFirst":
                return QueryFilterFirstAsync(command);
                case "QueryFilterSingle":
                return QueryFilterSingleAsync(command);
                case "Update":
                return UpdateAsync(command);
                case "UpdateList":
                return UpdateListAsync(command);
                case "Config":
                return ConfigAsync(command); 
                default:
                    throw SalError.CreateException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'CRUDModel'");
            }
        }

        public async Task<JObject> AddAsync(JObject command)
        {
            // With no "ReturnProperties" key the ?. chain gives null; ["Id","Name"] becomes new[]
            // { "Id", "Name" }. Each value is read as a string.
            var returnPropeties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Only the thirteen listed fields are copied into a fresh object, so an "Id" or any
            // extra key in the command never reaches the repository. Missing strings and arrays
            // become null, and missing booleans become false.
            return JObject.FromObject(new { 
                Model = await repository.AddAsync(@JObject.FromObject(new { 
                    Layer = command.Value<string>("Layer"), 
                    Name = command.Value<string>("Name"), 
                    Table = command.Value<string>("Table"), 
                    ConfigTable = command.Value<string>("ConfigTable"), 
                    Database = command.Value<string>("Database"), 
                    ExternalTable = command.Value<bool>("ExternalTable"), 
                    ServiceType = command.Value<string>("ServiceType"), 
                    Type = command.Value<string>("Type"), 
                    KeyName = command.Value<string>("KeyName"), 
                    KeyType = command.Value<string>("KeyType"), 
                    Identity = command.Value<bool>("Identity"), 
                    Properties = command.Value<JArray>("Properties"), 
                    Handlers = command.Value<JArray>("Handlers")
                }), returnPropeties)
            });
        } 

        public async Task<JObject> AddListAsync(JObject command)
        {
            var returnPropeties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // "Models" must be present, since it is read without a null check. Each element is
            // reduced to the same thirteen fields as in AddAsync, and the whole batch goes to the
            // repository in one call.
            return JObject.FromObject(new {
                Models = await repository.AddListAsync(command["Models"].Select(x =>  @JObject.FromObject(new { 
                    Layer = x.Value<string>("Layer"), 
                    Name = x.Value<string>("Name"), 
                    Table = x.Value<string>("Table"), 
                    ConfigTable = x.Value<string>("ConfigTable"), 
                    Database = x.Value<string>("Database"), 
                    ExternalTable = x.Value<bool>("ExternalTable"), 
                    ServiceType = x.Value<string>("ServiceType"), 
                    Type = x.Value<string>("Type"), 
                    KeyName = x.Value<string>("KeyName"), 
                    KeyType = x.Value<string>("KeyType"), 
                    Identity = x.Value<bool>("Identity"), 
                    Properties = x.Value<JArray>("Properties"), 
                    Handlers = x.Value<JArray>("Handlers")
                })).ToArray(), returnPropeties)
            });
        } 

        public async Task<JObject> GetAsync(JObject command)
        {
            var returnPropeties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            return JObject.FromObject(new
            {
                Model = await repository.GetAsync(command.Value<long>("Id"), returnPropeties)
            });
        }

        public async Task<JObject> GetAllAsync(JObject command)
        {
            var returnPropeties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // A nullable read keeps "no limit" apart from a limit of zero.
            var limit = command.Value<int?>("Limit");
            // With "Limit" absent or null the unlimited overload is used; with {"Limit": 50} the
            // overload taking 50 is called.
            var models = limit == null ? await repository.GetAllAsync(returnPropeties) : await repository.GetAllAsync((int)limit, returnPropeties);
            return JObject.FromObject(new
            {
                List = models
            });
        }

        public async Task<JObject> GetListAsync(JObject command)
        {
            // "Ids" is required here as well, and each element is read as a long.
            var returnPropeties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            return JObject.FromObject(new
            {
                List = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), returnPropeties)
            });
        }

        public async Task<JObject> UpdateAsync(JObject command)
        {
            var returnPropeties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // The target "Id" is read from inside "Model" rather than from the top level of the
            // command. The whole object is passed on, so the repository can tell which keys were
            // actually sent.
            JObject model = (JObject)command["Model"];
            return JObject.FromObject(new
            {
                Model = await repository.UpdateAsync(model.Value<long>("Id"), model, returnPropeties)
            });
        }

        public async Task<JObject> UpdateListAsync(JObject command)
        {
            var returnPropeties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Every element of "Models" must be a JObject, or Cast throws InvalidCastException.
            var updatingModels = command["Models"].Cast<JObject>().ToArray();
            // The ids are taken in the same order as the models, so modelIds[i] belongs to
            // updatingModels[i].
            var modelIds = updatingModels.Select(x => x.Value<long>("Id")).ToArray();
            return JObject.FromObject(new
            {
                List = await repository.UpdateListAsync(modelIds, updatingModels, returnPropeties)
            });
        }

        public async Task<JObject> DeleteAsync(JObject command)
        {
            await repository.DeleteAsync(command.Value<long>("Id"));
            // A successful delete yields {} because there is nothing to return.
            return new JObject();
        }

        public async Task<JObject> DeleteListAsync(JObject command)
        {
            await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());
            return new JObject();
        }

        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            await repository.DeleteAllAsync();
            return new JObject();
        }

        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            var returnPropeties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Missing inputs fall back to defaults: an empty condition group for "Filter", a null
            // OrderBy, a limit of 100 and an offset of 0. For example, {"Limit": 20} asks for the
            // first 20 matches of an unfiltered query.
            var (models, total) = await repository.QueryFilterAsync(
                command["Filter"]?.ToObject<JConditionGroup>() ?? new JConditionGroup(), 
                command["OrderBy"]?.ToObject<OrderBy>(), 
                command.Value<int?>("Limit") ?? 100, 
                command.Value<int?>("Offset") ?? 0, 
                returnPropeties);
            // "Total" is returned beside the page so a caller can page through the results with
            // "Offset".
            return JObject.FromObject(new
            {
                List = models,
                Total = total
            });
        }

        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            var returnPropeties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            return JObject.FromObject(new
            {
                Model = await repository.QueryFilterFirstAsync(
                    command["Filter"]?.ToObject<JConditionGroup>() ?? new JConditionGroup(),
                    command["OrderBy"]?.ToObject<OrderBy>(),
                    command.Value<bool?>("Default") ?? false,
                    returnPropeties)
            });
        }

        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            var returnPropeties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            return JObject.FromObject(new
            {
                Model = await repository.QueryFilterSingleAsync(
                    command["Filter"]?.ToObject<JConditionGroup>() ?? new JConditionGroup(),
                    command.Value<bool?>("Default") ?? false,
                    returnPropeties)
            });
        }
        
        public async Task<JObject> ConfigAsync(JObject command)
        {
            // Returns the shared configuration object that CRUDModelRepository also passes to its
            // base constructor.
            return JObject.FromObject(CRUDModelConfig.Value);
        }
    }
}
