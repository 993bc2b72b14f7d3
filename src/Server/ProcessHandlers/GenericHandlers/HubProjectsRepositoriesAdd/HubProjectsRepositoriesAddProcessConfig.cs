/*
 * Configures the asynchronous linking of a registered repository to a project by ProjectId and
 * RepositoryId, returning the created Link as a ProjectRepositoryEntity.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubProjectsRepositoriesAdd
{
    public static class HubProjectsRepositoriesAddProcessConfig
    {
        /// <summary>
        /// Its command and result mirror Hub.Projects.Repositories.Remove, which takes the same two
        /// ids and returns the same Link type.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Projects.Repositories.Add",
            HandlerType = "Async",
            ProcessName = "Hub.Projects.Repositories.Add",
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
                    // The three errors cover a missing project, a repository already linked to
                    // that project, and a repository absent from the code registry. Adding the
                    // same pair twice therefore falls under LinkAlreadyExists.
                    Code = "ProjectNotFound",
                    Description = "Проекта нет — удалён или ссылка устарела"
                },
                new ErrorConfig
                {
                    Code = "LinkAlreadyExists",
                    Description = "Репозиторий уже подключён к проекту"
                },
                new ErrorConfig
                {
                    Code = "RepositoryNotFound",
                    Description = "Репозитория нет в реестре кода"
                }
            }
        };
    }
}
