/*
 * Configures a synchronous query of a project's contours by ProjectId, returning them as one
 * untyped JArray.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubProjectsContoursQuery
{
    public static class HubProjectsContoursQueryProcessConfig
    {
        /// <summary>
        /// No ErrorsDto is set, so no rejection code is declared, not even one for an unknown
        /// ProjectId.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Projects.Contours.Query",
            HandlerType = "Execute",
            ProcessName = "Hub.Projects.Contours.Query",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "ProjectId", Type = "long" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Contours", Type = "JArray" }
            }
        };
    }
}
