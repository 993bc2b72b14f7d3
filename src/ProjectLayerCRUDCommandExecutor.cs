/*
 * Turns a named CRUD command, given as JSON, into a call on a ProjectLayer repository and wraps
 * the repository's answer back into JSON. ExecuteAsync is the single entry point: it runs the
 * base-class validation, then picks the action method by name. Each action reads its own keys from
 * the command, applies defaults for optional flags and paging, calls one repository method, and
 * returns an object holding Model, Models, Models plus Total, or nothing. The repository is the
 * only state; it is set once in the constructor and shared by every action.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Schema;
using SAL.Schema.Filters;


namespace CRUD.Models.ProjectLayer
{
    /// <summary>
    /// Validation rules come from ProjectLayerConfig.Value, which is handed to the base
    /// constructor; ConfigAsync returns the same object.
    /// </summary>
    public class ProjectLayerCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
    {
        /// <summary>
        /// Keyed by long ids, this repository takes and returns JObject rows for
        /// ProjectLayerEntity.
        /// </summary>
        private readonly ICRUDDapperSimpleRepository<JObject, ProjectLayerEntity, long> repository;
        
        public ProjectLayerCRUDCommandExecutor(
            ICRUDDapperSimpleRepository<JObject, ProjectLayerEntity, long> repository       ) : base(ProjectLayerConfig.Value)
        {
            this.repository = repository;
            
        }

        /// <summary>
        /// ValidateCommand runs before the switch, so dispatch happens only after the base
        /// validation has returned.
        /// </summary>
        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            ValidateCommand(commandName, command);

            // Action names match exactly and are case-sensitive; any name not listed falls to the
            // last arm and throws SALCommandException with code HandlerNotConfigured.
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
                _ => throw new SAL.Abstractions.SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'ProjectLayer'"),
            };
        }
    
        /// <summary>
        /// Builds a new row from ProjectId, LayerId, CreatedAt and UpdatedAt alone, so other keys
        /// in the command are not passed on; the repository's result comes back under Model.
        /// </summary>
        public async Task<JObject> AddAsync(JObject command)
        {
            // Null when ReturnProperties is absent; every reading action builds it the same way
            // and hands it to the repository unchanged.
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // The timestamps are read as nullable, so leaving them out sends null rather than a
            // default date.
            var result = await repository.AddAsync(JObject.FromObject(new
            {
                ProjectId = command.Value<long>("ProjectId"),                LayerId = command.Value<long>("LayerId"),                CreatedAt = command.Value<DateTime?>("CreatedAt"),                UpdatedAt = command.Value<DateTime?>("UpdatedAt"),            }), returnProperties);

            return JObject.FromObject(new
            {
                Model = result            });
        }        
    
        /// <summary>
        /// Applies the same field mapping as AddAsync to each element of Models; all rows go to the
        /// repository in one call and come back under Models.
        /// </summary>
        public async Task<JObject> AddListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            var result = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new
            {
                ProjectId = x.Value<long>("ProjectId"),                LayerId = x.Value<long>("LayerId"),                CreatedAt = x.Value<DateTime?>("CreatedAt"),                UpdatedAt = x.Value<DateTime?>("UpdatedAt"),            })).ToArray(), returnProperties);

            return JObject.FromObject(new
            {
                Models = result            });
        }        
    
        public async Task<JObject> GetAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // WithVersion defaults to false when it is missing or null.
            var result = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, returnProperties);

            return JObject.FromObject(new
            {
                Model = result            });
        }        
    
        /// <summary>
        /// Limit is optional: with {"Limit":50} the overload taking 50 is called, and without Limit
        /// the overload with no limit argument is used.
        /// </summary>
        public async Task<JObject> GetAllAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            var limit = command.Value<int?>("Limit");
            var withVersion = command.Value<bool?>("WithVersion") ?? false;
            var result = limit.HasValue
                ? await repository.GetAllAsync(limit.Value, withVersion, returnProperties)
                : await repository.GetAllAsync(withVersion, returnProperties);

            return JObject.FromObject(new
            {
                Models = result            });
        }        
    
        /// <summary>
        /// Ids are converted to a long array in the given order and fetched in one repository call.
        /// </summary>
        public async Task<JObject> GetListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            var result = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, returnProperties);

            return JObject.FromObject(new
            {
                Models = result            });
        }        
        
        /// <summary>
        /// The row id comes from Model.Id, not from a top-level key.
        /// </summary>
        public async Task<JObject> UpdateAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // The cast throws InvalidCastException if Model is present but is not a JSON object.
            var model = (JObject)command["Model"];
            // Increment, Filter and ExpectedVersion are passed through as given; FilterNode.From
            // turns the Filter token into a filter node.
            var options = new UpdateOptions
            {
                Increment = (JObject)command["Increment"],
                Filter = FilterNode.From(command["Filter"]),
                ExpectedVersion = command.Value<long?>("ExpectedVersion"),
                WithVersion = command.Value<bool?>("WithVersion") ?? false
            };
            var result = await repository.UpdateAsync(model.Value<long>("Id"), model, options, returnProperties);

            return JObject.FromObject(new
            {
                Model = result            });
        }        
    
        /// <summary>
        /// Updates several rows in one repository call; ids are taken from each model in Models
        /// order, so ids[i] and models[i] always come from the same element.
        /// </summary>
        public async Task<JObject> UpdateListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            var models = command["Models"].Cast<JObject>().ToArray();
            var ids = models.Select(x => x.Value<long>("Id")).ToArray();
            // A JSON null entry becomes a null version, so ExpectedVersions [3, null] becomes {3,
            // null}, matched by position to the models; when ExpectedVersions is absent the whole
            // array is null.
            var expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? (long?)null : x.Value<long>()).ToArray();            var result = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") ?? false, returnProperties);

            return JObject.FromObject(new
            {
                Models = result            });
        }        
    
        /// <summary>
        /// Deletes by the top-level Id and returns an empty object, since there is nothing to
        /// report.
        /// </summary>
        public async Task<JObject> DeleteAsync(JObject command)
        {
            await repository.DeleteAsync(command.Value<long>("Id"));

            return new JObject();
        }        
    
        /// <summary>
        /// Deletes all listed Ids in one repository call and returns an empty object.
        /// </summary>
        public async Task<JObject> DeleteListAsync(JObject command)
        {
            await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());

            return new JObject();
        }        
    
        /// <summary>
        /// Ignores the command content and asks the repository to delete every row.
        /// </summary>
        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            await repository.DeleteAllAsync();

            return new JObject();
        }


        /// <summary>
        /// Paged filter query: a missing Limit becomes 100 and a missing Offset becomes 0, so
        /// {"Limit":20} asks for 20 rows starting at offset 0.
        /// </summary>
        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // OrderBy is optional and stays null when absent.
            var (models, total) = await repository.QueryFilterAsync(
              FilterNode.From(command["Filter"]),
              command["OrderBy"]?.ToObject<OrderBy>(),
              command.Value<int?>("Limit") ?? 100,
              command.Value<int?>("Offset") ?? 0,
              command.Value<bool?>("WithVersion") ?? false,
              returnProperties
            );
            // Total is returned next to the page of Models in the same object.
            return JObject.FromObject(new { Models = models, Total = total });
        }


        /// <summary>
        /// Passes Filter, optional OrderBy and Default (false when missing) to the repository,
        /// which decides the result when nothing matches.
        /// </summary>
        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            var result = await repository.QueryFilterFirstAsync(
                FilterNode.From(command["Filter"]),
                command["OrderBy"]?.ToObject<OrderBy>(),
                command.Value<bool?>("Default") ?? false,
                command.Value<bool?>("WithVersion") ?? false,
                returnProperties
            );
            return JObject.FromObject(new
            {
                Model = result
            });
        }


        /// <summary>
        /// Takes the same inputs as QueryFilterFirstAsync except OrderBy; the single-match rule is
        /// left to the repository.
        /// </summary>
        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            var result = await repository.QueryFilterSingleAsync(
                FilterNode.From(command["Filter"]),
                command.Value<bool?>("Default") ?? false,
                command.Value<bool?>("WithVersion") ?? false,
                returnProperties
            );
            return JObject.FromObject(new
            {
                Model = result
            });
        }


        /// <summary>
        /// Returns the model configuration as JSON; the command is not read.
        /// </summary>
        public async Task<JObject> ConfigAsync(JObject command)
        {
            return JObject.FromObject(ProjectLayerConfig.Value);
        }        
    }
}
