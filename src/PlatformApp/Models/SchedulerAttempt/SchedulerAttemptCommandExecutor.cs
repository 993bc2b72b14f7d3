/*
 * Turns JSON commands for the SchedulerAttempt model into calls on a Dapper-backed repository
 * keyed by long ids, and wraps each repository result back into a JObject. ExecuteAsync first runs
 * the inherited command validation, then a switch routes six command names to their methods. Most
 * methods read optional fields such as ReturnProperties, WithVersion, Limit or Filter from the
 * command and fill defaults where they are missing. They then put the outcome under Model or
 * Models, while the delete methods return an empty object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;

namespace CRUD.Models.SchedulerAttempt;

// CRUD-исполнитель команд модели SchedulerAttempt
public class SchedulerAttemptCRUDCommandExecutor: BaseModelValidation, ICRUDCommandExecutor
{
    /// <summary>
    /// The one data source for every method here, typed on JObject input, SchedulerAttemptEntity
    /// rows and long keys, and set only in the constructor.
    /// </summary>
    private readonly ICRUDDapperSimpleRepository<JObject, SchedulerAttemptEntity, long> repository;

    /// <summary>
    /// The base class is built with SchedulerAttemptConfig.Value, the same value that ConfigAsync
    /// serializes.
    /// </summary>
    public SchedulerAttemptCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, SchedulerAttemptEntity, long> repository) : base(SchedulerAttemptConfig.Value)
    {
        this.repository = repository;
    }

    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        // Validation runs before routing, so a command that fails it never reaches a repository
        // call. A name that passes validation but matches none of the six cases falls to the
        // default arm and raises HandlerNotConfigured.
        base.ValidateCommand(commandName, command);
        return commandName switch
        {
            
                "Get" => GetAsync(command),
                "GetAll" => GetAllAsync(command),
                "QueryFilter" => QueryFilterAsync(command),
                "QueryFilterFirst" => QueryFilterFirstAsync(command),
                "QueryFilterSingle" => QueryFilterSingleAsync(command),
                "Config" => ConfigAsync(command),
            _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'SchedulerAttempt'")
        };
    }

    
    public async Task<JObject> AddAsync(JObject command)
    {
    	// ReturnProperties is optional. When it is missing, the null-conditional leaves
    	// returnProperties null; when it is ["Id","Status"], the array holds those two names. The
    	// same pattern opens most methods below.
    	string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
    	// Only the seven listed fields are copied into a fresh JObject, so no other property on
    	// the command, including an Id, reaches the repository. Process_Id and Finished_At are
    	// read as nullable, while Run_Id, Number and Started_At are read as non-nullable.
    	var result = new
    		{
    Model = await repository.AddAsync(JObject.FromObject(new {
    	Run_Id = command.Value<long>("Run_Id")
    ,Number = command.Value<int>("Number")
    ,Process_Id = command.Value<long?>("Process_Id")
    ,Started_At = command.Value<DateTime>("Started_At")
    ,Finished_At = command.Value<DateTime?>("Finished_At")
    ,Status = command.Value<string>("Status")
    ,Error = command.Value<JObject>("Error")
    }), returnProperties) };
// The anonymous wrapper shapes the response as {"Model": ...}.
return JObject.FromObject(result);
        }

    public async Task<JObject> AddListAsync(JObject command)
    {
    string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
    	// Each entry of Models is reduced to the same seven fields as in AddAsync, keeping input
    	// order, and the whole array goes to the repository in one call.
    	var result = new
    		{
    Models = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new {
    	Run_Id = x.Value<long>("Run_Id")
    ,Number = x.Value<int>("Number")
    ,Process_Id = x.Value<long?>("Process_Id")
    ,Started_At = x.Value<DateTime>("Started_At")
    ,Finished_At = x.Value<DateTime?>("Finished_At")
    ,Status = x.Value<string>("Status")
    ,Error = x.Value<JObject>("Error")
    })).ToArray(), returnProperties) };
		return JObject.FromObject(result);
        }

    public async Task<JObject> GetAsync(JObject command)
        {
    string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
    	// Id is read from the top level of the command, and WithVersion becomes false when it is
    	// absent or null.
    	var result = new
    {
    Model = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, returnProperties)
};
            return JObject.FromObject(result);
        }
    public async Task<JObject> GetAllAsync(JObject command)
    {
    string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
    	// A present Limit picks the limited overload, so Limit 50 passes 50; without it the
    	// unlimited overload is used. GetValueOrDefault turns a missing WithVersion into false,
    	// matching the ?? false used elsewhere.
    	var result = new
    	{   
    	 Models = 
    (command.Value<int?>("Limit") != null) 
        ? await repository.GetAllAsync(command.Value<int>("Limit"), command.Value<bool?>("WithVersion").GetValueOrDefault(), returnProperties) 
        : await repository.GetAllAsync(command.Value<bool?>("WithVersion").GetValueOrDefault(), returnProperties) 
};
return JObject.FromObject(result);
        }
    public async Task<JObject> GetListAsync(JObject command)
        {
    string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
    	// Ids must be an array, and each element is converted to long before the batch lookup.
    	var result = new
    		{
    Models = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(),command.Value<bool?>("WithVersion") ?? false, returnProperties) };

			return JObject.FromObject(result);
        }
		
	public async Task<JObject> UpdateAsync(JObject command)
        {
		string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
		
		// The target Id is read from inside Model, not from the top level of the command, and the
		// whole Model object is passed on as the new values.
		JObject model = (JObject)command["Model"];
		
		// Increment, Filter and ExpectedVersion are taken from the command as given, with no
		// defaults; only WithVersion falls back to false.
		var options = new UpdateOptions 
		{
    		Increment = (JObject)command["Increment"],
    	    Filter = FilterNode.From(command["Filter"]),
    		ExpectedVersion = command.Value<long?>("ExpectedVersion"),
    		WithVersion = command.Value<bool?>("WithVersion") ?? false
		};

            var result = new { Model = await repository.UpdateAsync(model.Value<long>("Id"), model, options, returnProperties) };
            return JObject.FromObject(result);
        }
		
	public async Task<JObject> UpdateListAsync(JObject command)
        {
		string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
		// Models must be an array of objects. ids[i] is taken from models[i], so both arrays share
		// one order.
		var models = command["Models"].Cast<JObject>().ToArray();
		long[] ids = models.Select(x => x.Value<long>("Id")).ToArray();
		// Explicit nulls keep their position, so [3, null] becomes {3, null}. When
		// ExpectedVersions is missing, the whole array is null.
		long?[] expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type != JTokenType.Null ? x.Value<long>() : (long?)null).ToArray();
		var result = new {Models = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") ?? false, returnProperties)
		};
		
		return JObject.FromObject(result);
		
        }
		
	public async Task<JObject> DeleteAsync(JObject command)
        {
            // A delete reports nothing back, so the response is an empty object.
            await repository.DeleteAsync(command.Value<long>("Id"));
			return new JObject();
        }
		
	public async Task<JObject> DeleteListAsync(JObject command)
        {
            await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());
			return new JObject();
        }
		
	public async Task<JObject> DeleteAllAsync(JObject command)
        {
			// DeleteAll takes no arguments from the command.
			await repository.DeleteAllAsync();
			return new JObject();
        }
		
	public async Task<JObject> QueryFilterAsync(JObject command)
        {
		string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
		
		// Limit falls back to 100 and Offset to 0, so a command with neither passes 100 and 0.
		// OrderBy is deserialized only when present; otherwise null is passed.
		var (models, total) = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]),
		
			command["OrderBy"]?.ToObject<OrderBy>(), 
			command.Value<int?>("Limit") ?? 100,
			command.Value<int?>("Offset") ?? 0,
			command.Value<bool?>("WithVersion") ?? false,
			returnProperties);

            // The tuple's total is returned as TotalCount next to the list of models.
            return JObject.FromObject(new
            {
                Models = models, TotalCount = total
            });
		}
		
	public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
		string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
		
		// Default falls back to false when not given, and unlike QueryFilterAsync there is no
		// Limit or Offset.
		var model = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]),
			
			command["OrderBy"]?.ToObject<OrderBy>(), 
			command.Value<bool?>("Default") ?? false,
			command.Value<bool?>("WithVersion") ?? false,
			returnProperties);

            return JObject.FromObject(new
            {
                Model = model
            });
		}
		
	public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
		string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
		
		// Takes the same arguments as QueryFilterFirstAsync, except that no OrderBy is passed.
		var model = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]),
			
			command.Value<bool?>("Default") ?? false,
			command.Value<bool?>("WithVersion") ?? false,	
			returnProperties);

            return JObject.FromObject(new
            {
                Model = model
            });
		}

	public async Task<JObject> ConfigAsync(JObject command)
    {
        // Serializes the shared model configuration rather than anything from the repository, and
        // the command argument is not read.
        return JObject.FromObject(SchedulerAttemptConfig.Value);
    }
}
