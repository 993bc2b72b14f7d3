/*
 * Configures the synchronous creation of a layer from Name, Type, Repo, Kind and Description. It
 * returns only the new LayerId rather than a full entity.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubLayersAdd
{
    public static class HubLayersAddProcessConfig
    {
        /// <summary>
        /// HandlerType Execute pairs with the handler's BaseFrontHandlerExecute base, and the
        /// Method and ProcessName strings match its Command attribute.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Layers.Add",
            HandlerType = "Execute",
            ProcessName = "Hub.Layers.Add",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Name", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Type", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Repo", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Kind", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Description", Type = "string" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "LayerId", Type = "long" }
            },
            ErrorsDto = new ErrorConfig[]
            {
                new ErrorConfig
                {
                    // NameAlreadyExists is the single declared error. It covers a Name that
                    // another layer already holds.
                    Code = "NameAlreadyExists",
                    Description = "Слой с таким именем уже есть"
                }
            }
        };
    }
}
