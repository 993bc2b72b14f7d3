/*
 * Configures a synchronous listing of artifacts for a project. The command takes ProjectId, Layer,
 * an optional IssueId and Source, and the result returns Refs as List<LayerRef> plus Items as
 * List<LayerArtifact>.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubLayersArtifactsQuery
{
    public static class HubLayersArtifactsQueryProcessConfig
    {
        /// <summary>
        /// Its command fields are a subset of Hub.Layers.Artifacts.Get's, without Project, Category
        /// and TypeName. Its two errors, TaskNotFound and LayerNotInProject, reuse codes from that
        /// config.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Layers.Artifacts.Query",
            HandlerType = "Execute",
            ProcessName = "Hub.Layers.Artifacts.Query",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "ProjectId", Type = "long" },
                new SAL.Schema.PropertyConfig { Name = "Layer", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "IssueId", Type = "long?" },
                new SAL.Schema.PropertyConfig { Name = "Source", Type = "string" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Refs", Type = "List<LayerRef>" },
                new SAL.Schema.PropertyConfig { Name = "Items", Type = "List<LayerArtifact>" }
            },
            ErrorsDto = new[]
            {
                new ErrorConfig { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
                new ErrorConfig { Code = "LayerNotInProject", Description = "Слоя нет в проекте или у проекта нет слоёв с репозиторием" }
            }
        };
    }
}
