/*
 * Configures synchronous listing of layers with no command fields. The single Layers result is an
 * untyped JArray.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubLayersGetAll
{
    public static class HubLayersGetAllProcessConfig
    {
        /// <summary>
        /// No ErrorsDto is set, so this config declares no error codes.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Layers.GetAll",
            HandlerType = "Execute",
            ProcessName = "Hub.Layers.GetAll",
            SaveManual = true,
            SaveCompleted = true,
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Layers", Type = "JArray" }
            }
        };
    }
}
