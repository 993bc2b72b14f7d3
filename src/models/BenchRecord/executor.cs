/*
 * Turns named JSON commands for the BenchRecord model into calls on a typed repository keyed by
 * long ids, and wraps each result in a JSON envelope. ExecuteAsync first runs ValidateCommand,
 * then picks one async method by exact command name; an unknown name throws SALCommandException.
 * Each method reads its fields from the command JObject, filling defaults for optional ones, and
 * awaits one repository call. It returns the result serialized through the Out, OutList or Out11
 * records, or an empty JObject after a delete.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;

namespace CRUD.Models.BenchRecord;

/// <summary>
/// The base class receives the same BenchRecordConfig.Value that ConfigAsync later returns to
/// callers.
/// </summary>
public class BenchRecordCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
{
    private readonly ICRUDDapperSimpleRepository<JObject, BenchRecordEntity, long> repository;

    public BenchRecordCRUDCommandExecutor(
        ICRUDDapperSimpleRepository<JObject, BenchRecordEntity, long> repository
    ) : base(BenchRecordConfig.Value)
    {
        this.repository = repository;
    }



    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        ValidateCommand(commandName, command);
        // ExecuteAsync is not async, so the default arm throws synchronously to the caller. Names
        // match case-sensitively, so "add" lands there. A fault inside a chosen method surfaces
        // only when its returned Task is awaited.
        return commandName switch
        {
            "Add" => AddAsync(command),
            "Get" => GetAsync(command),
            "GetAll" => GetAllAsync(command),
            "QueryFilter" => QueryFilterAsync(command),
            "QueryFilterFirst" => QueryFilterFirstAsync(command),
            "QueryFilterSingle" => QueryFilterSingleAsync(command),
            "Update" => UpdateAsync(command),
            "Delete" => DeleteAsync(command),
            "DeleteAll" => DeleteAllAsync(command),
            "Config" => ConfigAsync(command),
            _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'BenchRecord'")
        };
    }

    /// <summary>
    /// JObject.FromObject keeps the declared property name, so a single-record reply has the shape
    /// {"Model": ...}.
    /// </summary>
    public record Out<T1>([property: Validation.Required] T1? Model);
    public record OutList<T1>(
        [property: Validation.Required(AllowEmptyStrings = true), Validation.LengthMinimum(0)] T1? Models);
    /// <summary>
    /// Carries a page of rows together with the count returned as the second tuple item from
    /// QueryFilterAsync.
    /// </summary>
    public record Out11<T1, T2>(
        [property: Validation.Required(AllowEmptyStrings = true), Validation.LengthMinimum(0)] T1? Models,
        [property: Validation.Minimum(1)] T2? TotalCount);
    /// <summary>
    /// These six properties are the only ones copied from an incoming command into the insert
    /// payload, so Id and any extra keys never reach the repository on Add.
    /// </summary>
    public record In5<T1, T2, T3, T4, T5, T6>(
        [property: Validation.Required] T1? Tag,
        [property: Validation.Required, Validation.Minimum(1)] T2? Seq,
        [property: Validation.Required] T3? Payload,
        T4? Touched,
        T5? CreatedAt,
        T6? UpdatedAt);



    public async Task<JObject> AddAsync(JObject command)
    {
        // Newtonsoft's Value<T> returns default for a missing key, so an absent Seq or Touched
        // becomes 0. An absent ReturnProperties short-circuits the whole ?. chain and passes null.
        var result = await repository.AddAsync(
            JObject.FromObject(new In5<string?, long, string?, int, DateTime?, DateTime?>(command.Value<string?>("Tag"), command.Value<long>("Seq"), command.Value<string?>("Payload"), command.Value<int>("Touched"), command.Value<DateTime?>("CreatedAt"), command.Value<DateTime?>("UpdatedAt"))),
            command["ReturnProperties"]?.Select(x => x.Value<string>())!.ToArray()
        );

        return JObject.FromObject(new Out<JObject?>(result));
    }

    public async Task<JObject> AddListAsync(JObject command)
    {
        // Each element of Models is reduced to an In5 object, the same way AddAsync does it. If
        // Models is absent, Select gets a null source and throws ArgumentNullException.
        var result = await repository.AddListAsync(
            command["Models"]!.Select(x => JObject.FromObject(new In5<string?, long, string?, int, DateTime?, DateTime?>(x.Value<string?>("Tag"), x.Value<long>("Seq"), x.Value<string?>("Payload"), x.Value<int>("Touched"), x.Value<DateTime?>("CreatedAt"), x.Value<DateTime?>("UpdatedAt")))).ToArray(),
            command["ReturnProperties"]?.Select(x => x.Value<string>())!.ToArray()
        );

        return JObject.FromObject(new OutList<IEnumerable<JObject>>(result));
    }

    public async Task<JObject> GetAsync(JObject command)
    {
        // WithVersion is false unless the command sets it to true.
        var result = await repository.GetAsync(
            command.Value<long>("Id"),
            command.Value<bool?>("WithVersion") ?? false,
            command["ReturnProperties"]?.Select(x => x.Value<string>())!.ToArray()
        );

        return JObject.FromObject(new Out<JObject?>(result));
    }

    public async Task<JObject> GetAllAsync(JObject command)
    {
        var limit = command.Value<int?>("Limit");
        var version = command.Value<bool?>("WithVersion") ?? false;

        // The choice of overload depends on whether Limit is present. For example, {"Limit":10}
        // calls GetAllAsync(10, false, null), while {} uses the overload that takes no limit.
        var result = limit.HasValue
            ? await repository.GetAllAsync(
                limit.Value,
                version,
                command["ReturnProperties"]?.Select(x => x.Value<string>())!.ToArray()
            )
            : await repository.GetAllAsync(
                version,
                command["ReturnProperties"]?.Select(x => x.Value<string>())!.ToArray()
            );

        return JObject.FromObject(new OutList<IEnumerable<JObject>>(result));
    }

    public async Task<JObject> GetListAsync(JObject command)
    {
        // Ids must be an array; each element is converted with Value<long>().
        var result = await repository.GetListAsync(
            command["Ids"]!.Select(x => x.Value<long>()).ToArray(),
            command.Value<bool?>("WithVersion") ?? false,
            command["ReturnProperties"]?.Select(x => x.Value<string>())!.ToArray()
        );

        return JObject.FromObject(new OutList<IEnumerable<JObject>>(result));
    }

    public async Task<JObject> UpdateAsync(JObject command)
    {
        // The cast throws InvalidCastException when Model is not a JSON object. The id is read
        // from inside Model, and the whole model, Id included, is passed as the update body.
        var model = (JObject)command["Model"]!;

        var result = await repository.UpdateAsync(
            model.Value<long>("Id"),
            model,
            new UpdateOptions
            {
                Increment = (JObject?)command["Increment"],
                Filter = FilterNode.From(command["Filter"]),
                ExpectedVersion = command.Value<long?>("ExpectedVersion"),
                WithVersion = command.Value<bool?>("WithVersion") ?? false
            },
            command["ReturnProperties"]?.Select(x => x.Value<string>())!.ToArray()
        );

        return JObject.FromObject(new Out<JObject?>(result));
    }

    public async Task<JObject> UpdateListAsync(JObject command)
    {
        var commandItems = command["Models"]!.Cast<JObject>().ToArray();
        var ids = commandItems.Select(x => x.Value<long>("Id")).ToArray();
        // Versions line up by position with Models. Missing ExpectedVersions gives a null array,
        // and JSON nulls stay null. For example, Models [{Id:5},{Id:7}] with ExpectedVersions
        // [3,null] yields ids [5,7] and versions [3,null].
        var versions = command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? null : new long?(x.Value<long>())).ToArray();

        var result = await repository.UpdateListAsync(
            ids,
            commandItems,
            versions,
            command.Value<bool?>("WithVersion") ?? false,
            command["ReturnProperties"]?.Select(x => x.Value<string>())!.ToArray()
        );

        return JObject.FromObject(new OutList<IEnumerable<JObject>>(result));
    }

    public async Task<JObject> DeleteAsync(JObject command)
    {
        await repository.DeleteAsync(
            command.Value<long>("Id")
        );

        // Deletes return an empty object rather than an envelope.
        return new JObject();
    }

    public async Task<JObject> DeleteListAsync(JObject command)
    {
        await repository.DeleteListAsync(
            command["Ids"]!.Select(x => x.Value<long>()).ToArray()
        );

        return new JObject();
    }

    public async Task<JObject> DeleteAllAsync(JObject command)
    {
        await repository.DeleteAllAsync();

        return new JObject();
    }

    public async Task<JObject> QueryFilterAsync(JObject command)
    {
        // Absent paging values default to Limit 100 and Offset 0. For example, {"Offset":200}
        // reads rows 200 through 299 of the filtered set.
        var items = await repository.QueryFilterAsync(
            FilterNode.From(command["Filter"]),
            command["OrderBy"]?.ToObject<SAL.Schema.Filters.OrderBy>(),
            command.Value<int?>("Limit") ?? 100,
            command.Value<int?>("Offset") ?? 0,
            command.Value<bool?>("WithVersion") ?? false,
            command["ReturnProperties"]?.Select(x => x.Value<string>())!.ToArray()
        );

        // Item1 holds the rows and Item2 the total count, which become Models and TotalCount.
        return JObject.FromObject(new Out11<IEnumerable<JObject>, int>(items.Item1, items.Item2));
    }

    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
        // Default is passed through as false unless the command sets it; OrderBy is deserialized
        // directly into the SAL OrderBy type.
        var result = await repository.QueryFilterFirstAsync(
            FilterNode.From(command["Filter"]),
            command["OrderBy"]?.ToObject<SAL.Schema.Filters.OrderBy>(),
            command.Value<bool?>("Default") ?? false,
            command.Value<bool?>("WithVersion") ?? false,
            command["ReturnProperties"]?.Select(x => x.Value<string>())!.ToArray()
        );

        return JObject.FromObject(new Out<JObject?>(result));
    }

    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
        // Unlike QueryFilterFirst, this call takes no OrderBy, so any OrderBy in the command is
        // ignored.
        var result = await repository.QueryFilterSingleAsync(
            FilterNode.From(command["Filter"]),
            command.Value<bool?>("Default") ?? false,
            command.Value<bool?>("WithVersion") ?? false,
            command["ReturnProperties"]?.Select(x => x.Value<string>())!.ToArray()
        );

        return JObject.FromObject(new Out<JObject?>(result));
    }

    public async Task<JObject> ConfigAsync(JObject command)
    {
        // Ignores the command and never touches the repository; it serializes the static model
        // configuration.
        return JObject.FromObject(BenchRecordConfig.Value);
    }

}
