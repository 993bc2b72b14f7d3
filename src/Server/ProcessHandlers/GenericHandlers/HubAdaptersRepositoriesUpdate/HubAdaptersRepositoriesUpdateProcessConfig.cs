/*
 * Describes the asynchronous edit of a registered repository. The command identifies it by Id and
 * carries Repo, MainBranch, Path and Description, and the result returns the updated Repository.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubAdaptersRepositoriesUpdate
{
    public static class HubAdaptersRepositoriesUpdateProcessConfig
    {
        /// <summary>
        /// Unlike the Add config, the command declares no Name field, so the name is not among the
        /// values this command carries. HandlerType Async matches the handler's base.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Adapters.Repositories.Update",
            HandlerType = "Async",
            ProcessName = "Hub.Adapters.Repositories.Update",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Id", Type = "long" },
                new SAL.Schema.PropertyConfig { Name = "Repo", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "MainBranch", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Path", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Description", Type = "string" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Repository", Type = "AdapterRepositoryEntity" }
            },
            ErrorsDto = new[]
            {
                new ErrorConfig
                {
                    // RepositoryNotFound is the only declared error. Its description covers an Id
                    // whose repository was deleted or is stale.
                    Code = "RepositoryNotFound",
                    Description = "Репозитория нет — удалён или ссылка устарела"
                }
            }
        };
    }
}
