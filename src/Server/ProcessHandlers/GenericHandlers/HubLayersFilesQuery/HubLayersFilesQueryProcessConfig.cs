/*
 * Configures a synchronous query of a layer's files by LayerId, returning a Branch string and the
 * Files.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubLayersFilesQuery
{
    public static class HubLayersFilesQueryProcessConfig
    {
        /// <summary>
        /// Files is typed as JArray, a Newtonsoft.Json array, so this schema leaves the shape of
        /// each file entry undeclared.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Layers.Files.Query",
            HandlerType = "Execute",
            ProcessName = "Hub.Layers.Files.Query",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "LayerId", Type = "long" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Branch", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Files", Type = "JArray" }
            },
            ErrorsDto = new[]
            {
                new ErrorConfig
                {
                    // LayerNotFound, the only declared error, covers an Id whose layer was deleted
                    // or is stale.
                    Code = "LayerNotFound",
                    Description = "Слоя нет — удалён или ссылка устарела"
                }
            }
        };
    }
}
