/*
 * Turns JSON commands into create, read, update, delete and filter operations on ServerProject
 * rows, each holding a ServerId, a ProjectId and two optional timestamps, kept in PostgreSQL. A
 * command handler validates an incoming command, looks up the "ServerProject" CRUD service from
 * the manager, asks it to execute the action and publishes either the result or an error DTO
 * through the client. The executor maps action names to methods that read fields from the command,
 * call the repository, and wrap the result under "ServerProject" or "ServerProjects". The
 * repository converts between JObject models and entities, opening connections and contexts from
 * one connection string.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Npgsql;
using SAL.API;
using SAL.CRUD.Core.Exceptions;
using SAL.CRUD.Core.Implementations;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.CRUD.Core.Implementations.Processors;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.CRUD.Core.Syntax.Common;
using SAL.CRUD.Core.Syntax.Json;
using Microsoft.EntityFrameworkCore;
using SAL.CRUD.Core.Implementations.Migration;
using SAL.CRUD.Core.Joins;
using SAL.CRUD.Core.Implementations.Migration.Model;
using SAL.Infrastructure;
namespace CRUD.ServerProject {
  public class ServerProjectRepository : BaseCRUDDapperSimpleRepository<ServerProjectEntity, long> {
    /// <summary>
    /// Connection string shared by the Dapper connection and the EF context, so both always reach
    /// the same database.
    /// </summary>
    private readonly string _connection;
    public ServerProjectRepository(string connection) : base(ServerProjectConfig.Value) {
      _connection = connection;
    }
    /// <summary>
    /// Builds a fresh connection from the stored string on every call rather than reusing one.
    /// </summary>
    public override NpgsqlConnection CreateConnection() {
      return new NpgsqlConnection(_connection);
    }
    public override DbContext CreateContext() {
      return new ServerProjectContext(_connection);
    }
    /// <summary>
    /// Id is not read from the model. A missing ServerId or ProjectId comes back from
    /// Value&lt;long&gt; as 0, and missing timestamps become null.
    /// </summary>
    protected override ServerProjectEntity CreateEntity(JObject model) {
      return new ServerProjectEntity {
        ServerId = model.Value<long>("ServerId"), ProjectId = model.Value<long>("ProjectId"), CreatedAt = model.Value<DateTime?>("CreatedAt"), UpdatedAt = model.Value<DateTime?>("UpdatedAt"),
      };
    }
    /// <summary>
    /// Partial update: only keys present in the model are applied, so {"ProjectId": 7} changes
    /// ProjectId and leaves every other field as it was. An explicit null timestamp clears that
    /// field.
    /// </summary>
    protected override ServerProjectEntity UpdateEntity(JObject model, ServerProjectEntity entity) {
      if (model.ContainsKey("ServerId")) entity.ServerId = model.Value<long>("ServerId");
      if (model.ContainsKey("ProjectId")) entity.ProjectId = model.Value<long>("ProjectId");
      if (model.ContainsKey("CreatedAt")) entity.CreatedAt = model.Value<DateTime?>("CreatedAt");
      if (model.ContainsKey("UpdatedAt")) entity.UpdatedAt = model.Value<DateTime?>("UpdatedAt");
      return entity;
    }
    protected override ServerProjectEntity[] UpdateEntities(JObject[] models, ServerProjectEntity[] entities) {
      foreach (var entity in entities) {
        // Pairs each entity with the first model whose Id matches, so a model is needed for every
        // entity's Id. The match goes straight to UpdateEntity, and if Ids repeat only the first
        // model is used.
        var model = models.FirstOrDefault(x => x.Value<long>("Id") == entity.Id);
        UpdateEntity(model, entity);
      }
      return entities;
    }
    /// <summary>
    /// With null returnProperties all five fields are written. Otherwise only the named ones are:
    /// ["Id","ProjectId"] gives {"Id":…, "ProjectId":…}. Unknown names are ignored, and an empty
    /// array gives an empty object.
    /// </summary>
    protected override JObject ToModel(ServerProjectEntity entity, string[] returnProperties) {
      var model = new JObject();
      if (returnProperties == null || returnProperties.Contains("Id")) model["Id"] = entity.Id;
      if (returnProperties == null || returnProperties.Contains("ServerId")) model["ServerId"] = entity.ServerId;
      if (returnProperties == null || returnProperties.Contains("ProjectId")) model["ProjectId"] = entity.ProjectId;
      if (returnProperties == null || returnProperties.Contains("CreatedAt")) model["CreatedAt"] = entity.CreatedAt;
      if (returnProperties == null || returnProperties.Contains("UpdatedAt")) model["UpdatedAt"] = entity.UpdatedAt;
      return model;
    }
  }
  public class ServerProjectCRUDCommandExecutor : ICRUDCommandExecutor {
    private readonly ICRUDDapperSimpleRepository<JObject, ServerProjectEntity, long> repository;
    public ServerProjectCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, ServerProjectEntity, long> repository) {
      this.repository = repository;
    }
    public Task<JObject> ExecuteAsync(string commandName, JObject command) {
      // The unmatched case throws from the switch inside this non-async method, so the caller gets
      // the exception directly rather than a faulted Task.
      return commandName switch {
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
        _ => throw SalError.CreateException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'ServerProject'"),
      };
    }
		public async Task<JObject> AddAsync(JObject command) {
			// ReturnProperties is optional. When it is absent this stays null, and the
			// repository's ToModel then returns every field.
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// Copies only the four data fields into a new object, so any Id or extra keys in the
			// command are dropped before the repository sees them.
			var result = await repository.AddAsync(JObject.FromObject(new {
				ServerId = command.Value<long>("ServerId"), ProjectId = command.Value<long>("ProjectId"), CreatedAt = command.Value<DateTime?>("CreatedAt"), UpdatedAt = command.Value<DateTime?>("UpdatedAt")
			}), returnProperties);
			return
				JObject.FromObject(new {ServerProject = result});
		}
		public async Task<JObject> AddListAsync(JObject command) {
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// "Models" is required, because Select on a missing token throws. Each element is
			// reduced to the same four fields that AddAsync uses.
			var result = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new {
				ServerId = x.Value<long>("ServerId"), ProjectId = x.Value<long>("ProjectId"), CreatedAt = x.Value<DateTime?>("CreatedAt"), UpdatedAt = x.Value<DateTime?>("UpdatedAt")
			})).ToArray(), returnProperties);
			return
				JObject.FromObject(new {ServerProjects = result});
		}
		public async Task<JObject> GetAsync(JObject command) {
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// A missing "Id" is read as 0 rather than failing here.
			var result = await repository.GetAsync(command.Value<long>("Id"), returnProperties);
			return
				JObject.FromObject(new {ServerProject = result});
		}
		public async Task<JObject> GetAllAsync(JObject command) {
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			var limit = command.Value<int?>("Limit");
			// With "Limit" present, for example 10, the limited overload is called. Without it,
			// the unlimited overload is used.
			var result = limit != null ? await repository.GetAllAsync(limit.Value, returnProperties) : await repository.GetAllAsync(returnProperties);
			return
				JObject.FromObject(new {ServerProjects = result});
		}
		public async Task<JObject> GetListAsync(JObject command) {
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			var result = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), returnProperties);
			return
				JObject.FromObject(new {ServerProjects = result});
		}
		public async Task<JObject> UpdateAsync(JObject command) {
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// "Model" must be a JSON object or the cast throws. Its own Id picks the row, and the
			// whole object is passed on so that only the keys it contains are updated.
			var model = (JObject)command["Model"];
			var result = await repository.UpdateAsync(model.Value<long>("Id"), model, returnProperties);
			return
				JObject.FromObject(new {ServerProject = result});
		}
		public async Task<JObject> UpdateListAsync(JObject command) {
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			var models = command["Models"].Cast<JObject>().ToArray();
			// Ids are taken in the same order as the models. The repository still re-matches them
			// by Id, so order does not decide which model updates which row.
			var ids = models.Select(x => x.Value<long>("Id")).ToArray();
			var result = await repository.UpdateListAsync(ids, models, returnProperties);
			return
				JObject.FromObject(new {ServerProjects = result});
		}
		public async Task<JObject> DeleteAsync(JObject command) {
			await repository.DeleteAsync(command.Value<long>("Id"));
			// Delete actions return an empty object; success is signalled only by the absence of
			// an exception.
			return new JObject {
			};
		}
		public async Task<JObject> DeleteListAsync(JObject command) {
			await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());
			return new JObject {
			};
		}
		public async Task<JObject> DeleteAllAsync(JObject command) {
			await repository.DeleteAllAsync();
			return new JObject {
			};
		}
		public async Task<JObject> QueryFilterAsync(JObject command) {
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// Defaults apply when fields are absent: an empty condition group, no ordering, Limit
			// 100 and Offset 0. The tuple's first item becomes the rows and its second becomes
			// "Count".
			var result = await repository.QueryFilterAsync(command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, returnProperties);
			return
				JObject.FromObject(new { ServerProjects = result.Item1, Count = result.Item2 });
		}
		public async Task<JObject> QueryFilterFirstAsync(JObject command) {
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// "Default" falls back to false when missing and is passed through unchanged to the
			// repository.
			var result = await repository.QueryFilterFirstAsync(command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? false, returnProperties);
			return
				JObject.FromObject(new {ServerProject = result});
		}
		public async Task<JObject> QueryFilterSingleAsync(JObject command) {
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// Unlike QueryFilterFirstAsync, no OrderBy is read, because only a filter and the
			// Default flag are passed.
			var result = await repository.QueryFilterSingleAsync(command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(), command.Value<bool?>("Default") ?? false, returnProperties);
			return
				JObject.FromObject(new {ServerProject = result});
		}
		public async Task<JObject> QuerySqlAsync(JObject command) {
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// The "Query" string is handed to the repository exactly as received.
			var result = await repository.QuerySqlAsync(command.Value<string>("Query"), returnProperties);
			return JObject.FromObject(new { ServerProjects = result });
		}
		public async Task<JObject> ConfigAsync(JObject command) {
			// Ignores the command and serializes the shared ServerProject configuration.
			return JObject.FromObject(ServerProjectConfig.Value);
		}
	}
	/// <summary>
	/// Bus entry point for "ServerProjects.Add". It delegates to the "ServerProject" service that
	/// the manager resolves at runtime, not to a fixed executor instance.
	/// </summary>
	[SalCommandName("ServerProjects.Add")]
	public class ServerProjectAddCommandHandler : BaseModelValidation, ICommonCommandHandler2 {
		private readonly ICRUDServiceManager _manager;
		private readonly ISalClient _salClient;
		public ServerProjectAddCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, ServerProjectConfig.Value) {
			_manager = manager;
			_salClient = salClient;
		}
		public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext) {
			try {
				// When validation fails, Handle returns here without publishing a result or
				// running the action.
				if (!await ValidateCommand("Add", command, commandContext)) return;
				// If the model is not loaded, this throws ModelNotLoaded. The catch below turns
				// that into a published error like any other failure.
				var crudService = _manager.GetService("ServerProject") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
				var actionResult = await crudService.ExecuteAsync("Add", command);
				await _salClient.PublishResultAsync(actionResult, "Success", commandContext);
			} catch (Exception ex) {
				// Every exception from validation, lookup or execution is published through
				// SalError.ToDto instead of propagating to the caller.
				await _salClient.PublishResultAsync(SalError.ToDto(ex), commandContext);
			}
		}
		/// <summary>
		/// The command schema is the single-model schema derived from the configuration. The result
		/// schema is an empty JSchema, which places no constraints.
		/// </summary>
		public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName) => SyntaxHelper.GetJSchema(_config, false, null);
		public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName) => new Newtonsoft.Json.Schema.JSchema();
	}
	/// <summary>
	/// Bus entry point for "ServerProjects.AddList". It follows the same validate, resolve, execute
	/// and publish sequence as the Add handler, but with the "AddList" action.
	/// </summary>
	[SalCommandName("ServerProjects.AddList")]
	public class ServerProjectAddListCommandHandler : BaseModelValidation, ICommonCommandHandler2 {
		private readonly ICRUDServiceManager _manager;
		private readonly ISalClient _salClient;
		public ServerProjectAddListCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, ServerProjectConfig.Value) {
			_manager = manager;
			_salClient = salClient;
		}
		public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext) {
			try {
				if (!await ValidateCommand("AddList", command, commandContext)) return;
				var crudService = _manager.GetService("ServerProject") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
				var actionResult = await crudService.ExecuteAsync("AddList", command);
				await _salClient.PublishResultAsync(actionResult, "Success", commandContext);
			} catch (Exception ex) {
				await _salClient.PublishResultAsync(SalError.ToDto(ex), commandContext);
			}
		}
		/// <summary>
		/// Wraps the single-model schema as the item type of a "Models" array, matching what
		/// AddListAsync reads from the command.
		/// </summary>
		public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName) => new Newtonsoft.Json.Schema.JSchema {
			Type = Newtonsoft.Json.Schema.JSchemaType.Object,
			Properties = {
				["Models"] = new Newtonsoft.Json.Schema.JSchema {
					Type = Newtonsoft.Json.Schema.JSchemaType.Array,
					Items = {
						SyntaxHelper.GetJSchema(_config, false, null)
					}
				}
			}
		};
		public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName) => new Newtonsoft.Json.Schema.JSchema();
	}
}
