/*
 * Describes the asynchronous registration of a code repository. The command supplies Name, Repo,
 * MainBranch, Path and Description, and the result returns the created Repository entity.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubAdaptersRepositoriesAdd
{
    public static class HubAdaptersRepositoriesAddProcessConfig
    {
        /// <summary>
        /// Method, ProcessName and the handler's Command attribute all carry
        /// Hub.Adapters.Repositories.Add. HandlerType Async matches the handler's
        /// BaseFrontHandlerAsync base.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Adapters.Repositories.Add",
            HandlerType = "Async",
            ProcessName = "Hub.Adapters.Repositories.Add",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Name", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Repo", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "MainBranch", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Path", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Description", Type = "string" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Repository", Type = "AdapterRepositoryEntity" }
            },
            ErrorsDto = new ErrorConfig[]
            {
                new ErrorConfig
                {
                    // NameAlreadyExists is the sole declared error, so a Name already in the
                    // registry is the one rejection this schema names. The array is typed
                    // explicitly as ErrorConfig[], which is equivalent to new[] here.
                    Code = "NameAlreadyExists",
                    Description = "Репозиторий с таким именем уже есть в реестре"
                }
            }
        };
    }
}
