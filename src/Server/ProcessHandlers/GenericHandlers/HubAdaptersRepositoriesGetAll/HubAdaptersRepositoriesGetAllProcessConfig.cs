/*
 * Holds the settings for listing registered repositories synchronously. No command fields are
 * declared, and the result is one Repositories array of AdapterRepositoryEntity.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubAdaptersRepositoriesGetAll
{
    public static class HubAdaptersRepositoriesGetAllProcessConfig
    {
        /// <summary>
        /// HandlerType Execute matches the handler's BaseFrontHandlerExecute base, and no ErrorsDto
        /// is set.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Adapters.Repositories.GetAll",
            HandlerType = "Execute",
            ProcessName = "Hub.Adapters.Repositories.GetAll",
            SaveManual = true,
            SaveCompleted = true,
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Repositories", Type = "AdapterRepositoryEntity[]" }
            }
        };
    }
}
