/*
 * Configures the asynchronous unlinking of a repository from a project by ProjectId and
 * RepositoryId. The result returns a Link as a ProjectRepositoryEntity.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubProjectsRepositoriesRemove
{
    public static class HubProjectsRepositoriesRemoveProcessConfig
    {
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Projects.Repositories.Remove",
            HandlerType = "Async",
            ProcessName = "Hub.Projects.Repositories.Remove",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "ProjectId", Type = "long" },
                new SAL.Schema.PropertyConfig { Name = "RepositoryId", Type = "long" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Link", Type = "ProjectRepositoryEntity" }
            },
            ErrorsDto = new[]
            {
                new ErrorConfig
                {
                    // LinkNotFound, the only declared error, covers a repository that is not
                    // attached to the project. Unlike the Add config, no ProjectNotFound or
                    // RepositoryNotFound code is declared.
                    Code = "LinkNotFound",
                    Description = "Репозиторий не подключён к проекту — удалять нечего"
                }
            }
        };
    }
}
