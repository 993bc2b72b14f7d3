/*
 * Configures synchronous listing of projects. It declares no command fields and no error codes,
 * and the Projects result is one untyped JArray.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubProjectsGetAll
{
    public static class HubProjectsGetAllProcessConfig
    {
        /// <summary>
        /// The shape matches Hub.Layers.GetAll's config and differs only in names.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Projects.GetAll",
            HandlerType = "Execute",
            ProcessName = "Hub.Projects.GetAll",
            SaveManual = true,
            SaveCompleted = true,
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Projects", Type = "JArray" }
            }
        };
    }
}
