/*
 * Maps between JSON models and FrontProcessHandlerEntity rows for the shared simple CRUD base,
 * which gets its table description from FrontProcessHandlerConfig. CreateEntity builds a row from
 * every field key, and UpdateEntity patches only the keys a model carries. UpdateEntities pairs
 * models with loaded rows by Id, and ToModel turns a row back into JSON filtered by the requested
 * property names. CreateContext supplies each database context from the stored connection string.
 */
using System.Linq;
using SAL.CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace CRUD.FrontProcessHandler;

/// <summary>
/// CRUD repository for "generic.front_process_handlers" table.
/// </summary>
public class FrontProcessHandlerRepository : BaseCRUDSimpleRepository<FrontProcessHandlerEntity, long>
{
    /// <summary>
    /// Kept only so that CreateContext can open a new context on each call.
    /// </summary>
    private readonly string _connection;

    /// <summary>
    /// Configured constructor for "generic.front_process_handlers" table.
    /// </summary>
    /// <param name="connection">Connection string to database.</param>
    public FrontProcessHandlerRepository(string connection) : base(FrontProcessHandlerConfig.Value)
    {
        _connection = connection;
    }

    public override DbContext CreateContext()
    {
        // A new context is created per call; nothing is cached between operations.
        return new FrontProcessHandlerContext(_connection);
    }

    /// <summary>
    /// Convert from model(JObject/dynamic class) to entity.
    /// </summary>
    /// <param name="model">Accepted model.</param>
    /// <returns>Created entity.</returns>
    protected override FrontProcessHandlerEntity CreateEntity(JObject model)
    {
        // Id is left at zero here. A missing key yields the type default, so {"Layer":"UI"} gives
        // null strings, null Priority and NextProcess, false for both flags and null arrays. The !
        // marks do not change any runtime value.
        return new()
        {
            Layer = model.Value<string>("Layer")!,
            ApiUrl = model.Value<string?>("ApiUrl")!,
            Operation = model.Value<string?>("Operation")!,
            Method = model.Value<string?>("Method")!,
            ApiVersion = model.Value<string?>("ApiVersion")!,
            ProcessName = model.Value<string?>("ProcessName")!,
            Priority = model.Value<int?>("Priority")!,
            HandlerType = model.Value<string?>("HandlerType")!,
            NextProcess = model.Value<long?>("NextProcess")!,
            SaveCompleted = model.Value<bool>("SaveCompleted")!,
            SaveManual = model.Value<bool>("SaveManual")!,
            CommandDto = model.Value<JArray>("CommandDto")!,
            ResultDto = model.Value<JArray>("ResultDto")!
        };
    }

    /// <summary>
    /// Update entity with model(JObject/dynamic class).
    /// </summary>
    /// <param name="model">Accepted model.</param>
    /// <param name="entity">Accepted entity.</param>
    /// <returns>Parameter Updated entity.</returns>
    protected override FrontProcessHandlerEntity UpdateEntity(JObject model, FrontProcessHandlerEntity entity)
    {
        // Patch semantics: a field changes only when its key is present. An omitted key keeps the
        // stored value, while a key sent as null sets a nullable field to null.
        if (model.ContainsKey("Layer"))
        {
            entity.Layer = model.Value<string>("Layer")!;
        }

        if (model.ContainsKey("ApiUrl"))
        {
            entity.ApiUrl = model.Value<string?>("ApiUrl")!;
        }

        if (model.ContainsKey("Operation"))
        {
            entity.Operation = model.Value<string?>("Operation")!;
        }

        if (model.ContainsKey("Method"))
        {
            entity.Method = model.Value<string?>("Method")!;
        }

        if (model.ContainsKey("ApiVersion"))
        {
            entity.ApiVersion = model.Value<string?>("ApiVersion")!;
        }

        if (model.ContainsKey("ProcessName"))
        {
            entity.ProcessName = model.Value<string?>("ProcessName")!;
        }

        if (model.ContainsKey("Priority"))
        {
            entity.Priority = model.Value<int?>("Priority")!;
        }

        if (model.ContainsKey("HandlerType"))
        {
            entity.HandlerType = model.Value<string?>("HandlerType")!;
        }

        if (model.ContainsKey("NextProcess"))
        {
            entity.NextProcess = model.Value<long?>("NextProcess")!;
        }

        if (model.ContainsKey("SaveCompleted"))
        {
            entity.SaveCompleted = model.Value<bool>("SaveCompleted")!;
        }

        if (model.ContainsKey("SaveManual"))
        {
            entity.SaveManual = model.Value<bool>("SaveManual")!;
        }

        // The array is replaced as a whole, not merged with the stored one.
        if (model.ContainsKey("CommandDto"))
        {
            entity.CommandDto = model.Value<JArray>("CommandDto")!;
        }

        if (model.ContainsKey("ResultDto"))
        {
            entity.ResultDto = model.Value<JArray>("ResultDto")!;
        }

        return entity;
    }

    /// <summary>
    /// Update entities with models.
    /// </summary>
    /// <param name="models">Models are used to update entities.</param>
    /// <param name="entities">Entities.</param>
    /// <returns>Updated entities.</returns>
    protected override FrontProcessHandlerEntity[] UpdateEntities(JObject[] models,
        FrontProcessHandlerEntity[] entities)
    {
        foreach (var entity in entities)
        {
            // Pairs each loaded entity with the first model whose Id equals its own; a model
            // without an Id reads as 0. Every entity is expected to have a matching model, because
            // a null model is passed straight on to ContainsKey in UpdateEntity.
            var model = models.FirstOrDefault(x => x.Value<long>("Id") == entity.Id);
            UpdateEntity(model!, entity);
        }

        // Returns the same array, with its entities changed in place.
        return entities;
    }

    /// <summary>
    /// Convert entity to model (JObject/dynamic class).
    /// </summary>
    /// <param name="entity">Accepted entity.</param>
    /// <param name="returnProperties">Properties in string[] format to return in model.</param>
    /// <returns>Converted model.</returns>
    protected override JObject ToModel(FrontProcessHandlerEntity entity, string[]? returnProperties)
    {
        // A null list returns every field; otherwise names must match exactly, case included, so
        // ["Id","Layer"] yields a model with just those two keys.
        bool Include(string name) => returnProperties == null || returnProperties.Contains(name);

        var model = new JObject();

        //Key
        if (Include("Id")) model["Id"] = entity.Id;

        //Regular properties
        if (Include("Layer")) model["Layer"] = entity.Layer;
        // Null values are still written, as JSON null, so an included nullable string or number
        // always appears as a key.
        if (Include("ApiUrl")) model["ApiUrl"] = entity.ApiUrl;
        if (Include("Operation")) model["Operation"] = entity.Operation;
        if (Include("Method")) model["Method"] = entity.Method;
        if (Include("ApiVersion")) model["ApiVersion"] = entity.ApiVersion;
        if (Include("ProcessName")) model["ProcessName"] = entity.ProcessName;
        if (Include("Priority")) model["Priority"] = entity.Priority;
        if (Include("HandlerType")) model["HandlerType"] = entity.HandlerType;
        if (Include("NextProcess")) model["NextProcess"] = entity.NextProcess;
        if (Include("SaveCompleted")) model["SaveCompleted"] = entity.SaveCompleted;
        if (Include("SaveManual")) model["SaveManual"] = entity.SaveManual;
        if (Include("CommandDto")) model["CommandDto"] = entity.CommandDto;
        if (Include("ResultDto")) model["ResultDto"] = entity.ResultDto;

        // Keys follow the order they were added: Id first, then the columns as listed.
        return model;
    }
}
