/*
 * Configures the synchronous creation of a project from a Name and Description, returning only the
 * new ProjectId.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubProjectsAdd
{
    public static class HubProjectsAddProcessConfig
    {
        /// <summary>
        /// HandlerType Execute matches the handler's BaseFrontHandlerExecute base, and Method and
        /// ProcessName repeat the handler's Command attribute string.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Projects.Add",
            HandlerType = "Execute",
            ProcessName = "Hub.Projects.Add",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Name", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Description", Type = "string" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "ProjectId", Type = "long" }
            },
            ErrorsDto = new ErrorConfig[]
            {
                new ErrorConfig
                {
                    // NameAlreadyExists, the only declared error, covers a Name that another
                    // project already uses.
                    Code = "NameAlreadyExists",
                    Description = "Проект с таким именем уже есть"
                }
            }
        };
    }
}
