// Stand-in for the platform's SAL.API and SAL.Infrastructure (missing framework), the older generation of its
// command API: the [SalCommandName] handler form (ICommonCommandHandler2), whose results and errors are published
// through ISalClient; the errors (SalError) and date/JSON helpers of that generation; and the types the current
// code shares with it (CommonCommandResult, the older PropertyConfig).
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace SAL.API
{
    /// <summary>The reply of a command, as the older process scripts receive it.</summary>
    public class CommonCommandResult
    {
        public JToken Result { get; set; }
    }

    /// <summary>The command being handled, as the bus hands it over.</summary>
    public class CommandContext
    {
    }

    /// <summary>The handler's run, as the bus hands it over.</summary>
    public class ExecutingContext
    {
    }

    /// <summary>Publishes a handler's answer: its result with a status, or an error (a SalError.ToDto).</summary>
    public interface ISalClient
    {
        Task PublishResultAsync(JObject result, string status, CommandContext commandContext);
        Task PublishResultAsync(JObject errorDto, CommandContext commandContext);
    }

    /// <summary>A handler of the older form: it answers by publishing through its ISalClient.</summary>
    public interface ICommonCommandHandler2
    {
        Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext);
    }

    public interface ICommandHandler2
    {
    }

    public interface ICommandSchemeCreator
    {
        Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName);
        Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName);
    }

    /// <summary>The errors of the older generation: thrown as a coded exception, published as a DTO.</summary>
    public static class SalError
    {
        public static Exception CreateException(string code, string message, object? a = null, object? b = null) =>
            new SALCommandException(code, message, a, b);

        /// <summary>An error as a process keeps it, to end with.</summary>
        public static SALError CreateDto(string code, string message) => SALError.Create(code, message);

        /// <summary>An exception as the error DTO a handler publishes: {"Code","Message","Stage"}.</summary>
        public static JObject ToDto(this Exception ex, string stage = "Fatal", object? x = null)
        {
            while (ex is AggregateException or TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            var (code, message) = ex switch
            {
                SALCommandException c => (c.Code, c.Message),
                JsonException j => ("InvalidJson", j.Message),
                _ => ("InternalError", ex.Message)
            };
            return new JObject { ["Code"] = code, ["Message"] = message, ["Stage"] = stage };
        }
    }

    public static class DateTimeHelper
    {
        public static DateTime? ToUtc(this DateTime? value) => DateTimeExtensions.ToUtc(value);

        public static DateTime ToUtc(this DateTime value) => DateTimeExtensions.ToUtc(value);

        public static string ToIndentedJson(this JToken value) => JsonExtensions.ToIndentedJson(value);
    }

    public static class JObjectHelper
    {
        /// <summary>A property's value as T; default when the object lacks it.</summary>
        public static T GetValue<T>(this JObject value, string propertyName) => value.Value<T>(propertyName);
    }
}

namespace SAL.API.Schema
{
    /// <summary>The older name of a property config; the same shape.</summary>
    public class PropertyConfig : SAL.Schema.PropertyConfig
    {
    }
}

namespace SAL.Infrastructure
{
    /// <summary>Names the command a handler class of the older form serves.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SalCommandNameAttribute : Attribute
    {
        public SalCommandNameAttribute(string commandName) => CommandName = commandName;

        public string CommandName { get; }
    }
}
