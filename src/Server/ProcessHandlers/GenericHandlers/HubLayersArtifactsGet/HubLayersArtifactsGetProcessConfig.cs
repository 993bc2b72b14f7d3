/*
 * Configures a synchronous lookup of one artifact file across a project's layers. The command
 * names ProjectId, Layer, Project, Category, TypeName, an optional IssueId and Source. The result
 * carries Layer, Ref, Commit and Path strings, a bool Task, and Model and Code strings.
 */
using ProcessHandler.Core.Settings;

namespace GenericHandlers.HubLayersArtifactsGet
{
    public static class HubLayersArtifactsGetProcessConfig
    {
        /// <summary>
        /// IssueId is declared as long?, making it the only nullable command field. The five error
        /// codes cover a key that does not look like an artifact key, a missing task, a project
        /// with no layers that have a repository, a layer that is absent or lacks a repository, and
        /// a file found in none of the layers.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Layers.Artifacts.Get",
            HandlerType = "Execute",
            ProcessName = "Hub.Layers.Artifacts.Get",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "ProjectId", Type = "long" },
                new SAL.Schema.PropertyConfig { Name = "Layer", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Project", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Category", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "TypeName", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "IssueId", Type = "long?" },
                new SAL.Schema.PropertyConfig { Name = "Source", Type = "string" }
            },
            ResultDto = new[]
            {
                new SAL.Schema.PropertyConfig { Name = "Layer", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Ref", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Commit", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Task", Type = "bool" },
                new SAL.Schema.PropertyConfig { Name = "Path", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Model", Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Code", Type = "string" }
            },
            ErrorsDto = new[]
            {
                new ErrorConfig { Code = "KeyInvalid", Description = "Ключ не похож на ключ артефакта" },
                new ErrorConfig { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
                new ErrorConfig { Code = "LayerNotInProject", Description = "У проекта нет слоёв с репозиторием" },
                new ErrorConfig { Code = "LayerNotFound", Description = "Слоя нет в реестре или у него нет репозитория" },
                new ErrorConfig { Code = "ArtifactNotFound", Description = "Файла артефакта нет ни в одном слое — удалён, переименован или не закоммичен" }
            }
        };
    }
}
