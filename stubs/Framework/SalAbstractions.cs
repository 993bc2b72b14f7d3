// Stand-in for the platform's SAL.Abstractions (missing framework): the command attribute and exposure,
// the raw command handler contract, the command and process errors, and the JSON/date helpers the models use.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SAL.Abstractions
{
    /// <summary>Who may send a command. The host serves every exposure alike.</summary>
    public enum Exposure
    {
        Public, @public, Internal, @internal, External, ExternalAndInternal, ClientExternalAndClientInternal,
        Rest, FrontExecute, Api, CMD_EXPOSURE_ALL, Local, Script, Fullrights, Cli, Both, Server, Global, INNER,
        Application, Private
    }

    /// <summary>Names the command a handler class serves.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CommandAttribute : Attribute
    {
        public CommandAttribute(string name, Exposure exposure = default)
        {
            Name = name;
            Exposure = exposure;
        }

        public string Name { get; }
        public Exposure Exposure { get; }
    }

    /// <summary>The caller of a command, as the host knows it.</summary>
    public class SALContext
    {
        public long? AuthId { get; set; }
        /// <summary>The process whose stage sends the command; null when a user types it.</summary>
        public long? ProcessId { get; set; }
    }

    public interface IRawCommandHandler
    {
        Task<JObject> Handle(string commandName, JObject command, SALContext context);
    }

    /// <summary>A command's failure, answered to its caller as its code and message.</summary>
    public class SALCommandException : Exception
    {
        public SALCommandException(string Code, string Message, object? a = null, object? b = null) : base(Message)
        {
            this.Code = Code;
            Details = a;
        }

        public string Code { get; }
        public object? Details { get; }
    }

    /// <summary>A process's error: its code, message and the properties that go with it.</summary>
    public class SALError
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public JObject Properties { get; set; }

        public static SALError Create(string code, string errorMessage = null, object? details = null, object? x = null) => new SALError
        {
            Code = code,
            Message = errorMessage,
            Properties = details == null ? null : details as JObject ?? JObject.FromObject(details)
        };

        public override string ToString() => $"{Code}: {Message}";
    }

    public static class JsonExtensions
    {
        public static string ToIndentedJson(this JToken value) => value?.ToString(Formatting.Indented);
    }

    public static class DateTimeExtensions
    {
        public static DateTime? ToUtc(this DateTime? value) => value?.ToUtc();

        public static DateTime ToUtc(this DateTime value) => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
    }
}
