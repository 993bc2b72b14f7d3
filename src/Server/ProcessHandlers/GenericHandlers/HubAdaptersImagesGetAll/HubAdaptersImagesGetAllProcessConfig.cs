/*
 * Holds the process settings for listing adapter images as one static instance. No command fields
 * are declared, and the result is a single Images array.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubAdaptersImagesGetAll
{
    public static class HubAdaptersImagesGetAllProcessConfig
    {
        /// <summary>
        /// The matching GetAll handler's constructor reads this object, so every handler instance
        /// shares the same reference.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Adapters.Images.GetAll",
            HandlerType = "Execute",
            ProcessName = "Hub.Adapters.Images.GetAll",
            SaveManual = true,
            SaveCompleted = true,
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Images", Type = "AdapterImageEntity[]" }
            }
        };
    }
}
