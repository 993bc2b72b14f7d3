/*
 * Configures the synchronous attachment of an existing layer to a project. The command takes
 * ProjectId and LayerId, and the result returns the new ProjectLayerId.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubProjectsLayersAdd
{
    public static class HubProjectsLayersAddProcessConfig
    {
        /// <summary>
        /// Method and ProcessName repeat the handler's Command attribute, and HandlerType Execute
        /// matches its BaseFrontHandlerExecute base.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Projects.Layers.Add",
            HandlerType = "Execute",
            ProcessName = "Hub.Projects.Layers.Add",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "ProjectId", Type = "long" },
                new SAL.Schema.PropertyConfig { Name = "LayerId", Type = "long" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "ProjectLayerId", Type = "long" }
            },
            ErrorsDto = new ErrorConfig[]
            {
                new ErrorConfig
                {
                    // The five errors cover a missing project, a layer already linked to that
                    // project, and a missing layer. They also cover two limits on unique layers: a
                    // unique layer already owned by another project, and a project that already
                    // has a unique layer. Attaching the same pair twice falls under
                    // LinkAlreadyExists.
                    Code = "ProjectNotFound",
                    Description = "Проекта нет — удалён или ссылка устарела"
                },
                new ErrorConfig
                {
                    Code = "LinkAlreadyExists",
                    Description = "Слой уже подключён к проекту"
                },
                new ErrorConfig
                {
                    Code = "LayerNotFound",
                    Description = "Слоя нет — удалён или ссылка устарела"
                },
                new ErrorConfig
                {
                    Code = "UniqueLayerAttached",
                    Description = "Unique-слой уже принадлежит другому проекту"
                },
                new ErrorConfig
                {
                    Code = "SecondUniqueLayer",
                    Description = "У проекта уже есть unique-слой"
                }
            }
        };
    }
}
