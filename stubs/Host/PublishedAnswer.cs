// Platform host stand-in: the bus client (SAL.API.ISalClient) handed to a handler of the older form for one call.
// It captures what the handler publishes: a "Success" result is the command's answer; a published error DTO
// (SalError.ToDto) answers as that error's code and message.
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.API;

namespace Hub.Host
{
    public class PublishedAnswer : ISalClient
    {
        private JObject _result;
        private JObject _error;

        public Task PublishResultAsync(JObject result, string status, CommandContext commandContext)
        {
            _result = result;
            return Task.CompletedTask;
        }

        public Task PublishResultAsync(JObject errorDto, CommandContext commandContext)
        {
            _error = errorDto ?? new JObject();
            return Task.CompletedTask;
        }

        /// <summary>What the handler published once its handling ends.</summary>
        public async Task<JObject> Of(Task handling)
        {
            await handling;
            if (_error != null)
                throw new SALCommandException((string)_error["Code"] ?? "InternalError", (string)_error["Message"]);
            return _result ?? new JObject();
        }
    }
}
