/*
 * Describes the asynchronous update of an adapter image. The command carries the image Id plus
 * every editable field, the result returns the updated Image, and three error codes name the
 * rejections the process can report.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubAdaptersImagesUpdate
{
    public static class HubAdaptersImagesUpdateProcessConfig
    {
        /// <summary>
        /// HandlerType Async matches the handler's BaseFrontHandlerAsync base. Method and
        /// ProcessName carry the same string as the handler's Command attribute, and Repositories
        /// and AdapterTypes are the only array-typed command fields.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Adapters.Images.Update",
            HandlerType = "Async",
            ProcessName = "Hub.Adapters.Images.Update",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Id", Type = "long" },
                new SAL.Schema.PropertyConfig { Name = "Project", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "VersionLine", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Kind", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "CurrentVersion", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Repositories", Type = "string[]" },
                new SAL.Schema.PropertyConfig { Name = "AdapterTypes", Type = "string[]" },
                new SAL.Schema.PropertyConfig { Name = "Description", Type = "string" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Image", Type = "AdapterImageEntity" }
            },
            ErrorsDto = new[]
            {
                new ErrorConfig
                {
                    // The three codes cover an image Id that no longer resolves, an update that
                    // would leave the image with no repositories, and a repository absent from the
                    // code registry. Their descriptions are user-facing Russian text.
                    Code = "ImageNotFound",
                    Description = "Образа нет — удалён или ссылка устарела"
                },
                new ErrorConfig
                {
                    Code = "RepositoriesRequired",
                    Description = "У образа должен остаться хотя бы один репозиторий"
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
