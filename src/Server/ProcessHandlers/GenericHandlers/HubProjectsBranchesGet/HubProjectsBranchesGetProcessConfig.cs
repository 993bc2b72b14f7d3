/*
 * Configures the asynchronous fetch of a project's branches. Given a ProjectId, the result returns
 * a Branches string array and a Repo string.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubProjectsBranchesGet
{
    public static class HubProjectsBranchesGetProcessConfig
    {
        /// <summary>
        /// SaveCompleted is not set here, unlike every other config in this group, so it keeps
        /// FrontProcessConfig's default value.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Projects.Branches.Get",
            HandlerType = "Async",
            ProcessName = "Hub.Projects.Branches.Get",
            SaveManual = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "ProjectId", Type = "long" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Branches", Type = "string[]" },
                new SAL.Schema.PropertyConfig { Name = "Repo", Type = "string" }
            },
            ErrorsDto = new[]
            {
                new ErrorConfig
                {
                    // The two errors separate a project with no layers at all from one whose
                    // layers have no repository. In either case the descriptions say there is
                    // nowhere to take branches from.
                    Code = "ProjectHasNoLayers",
                    Description = "У проекта нет слоёв — веток взять неоткуда"
                },
                new ErrorConfig
                {
                    Code = "NoLayerRepo",
                    Description = "У слоёв проекта нет репозиториев — веток взять неоткуда"
                }
            }
        };
    }
}
