/*
 * Configures the asynchronous switching of branch protection for a project. The command sends
 * ProjectId and an Enabled flag. The result echoes both, along with a Branches string array and a
 * Contours JArray.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubProjectsProtectBranches
{
    public static class HubProjectsProtectBranchesProcessConfig
    {
        /// <summary>
        /// HandlerType Async matches the handler's BaseFrontHandlerAsync base, and the result
        /// repeats the command's ProjectId and Enabled fields.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Projects.ProtectBranches",
            HandlerType = "Async",
            ProcessName = "Hub.Projects.ProtectBranches",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "ProjectId", Type = "long" },
                new SAL.Schema.PropertyConfig { Name = "Enabled", Type = "bool" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "ProjectId", Type = "long" },
                new SAL.Schema.PropertyConfig { Name = "Enabled", Type = "bool" },
                new SAL.Schema.PropertyConfig { Name = "Branches", Type = "string[]" },
                new SAL.Schema.PropertyConfig { Name = "Contours", Type = "JArray" }
            },
            ErrorsDto = new[]
            {
                new ErrorConfig
                {
                    // ProjectNotFound is the only declared error, covering a project that was
                    // deleted or is referenced by a stale id.
                    Code = "ProjectNotFound",
                    Description = "Проекта нет — удалён или ссылка устарела"
                }
            }
        };
    }
}
