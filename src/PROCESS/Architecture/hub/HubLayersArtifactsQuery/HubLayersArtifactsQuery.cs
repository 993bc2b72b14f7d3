using System.Collections.Generic;
using System.ComponentModel;
using CRUD.Models.Issue;
using CRUD.Models.Layer;
using ELTATIX.Sources.MODEL;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Входной объект процесса HubLayersArtifactsQuery.
    /// </summary>
    public class HubLayersArtifactsQueryInitObject
    {
        /// <summary>Проект, в котором открыт экран.</summary>
        public long ProjectId { get; set; }

        /// <summary>Имя слоя; может отсутствовать.</summary>
        public string? Layer { get; set; }

        /// <summary>Идентификатор задачи; может отсутствовать.</summary>
        public long? IssueId { get; set; }

        /// <summary>Источник рендеринга.</summary>
        public string? Source { get; set; }
    }

    /// <summary>
    /// Контекст процесса: рабочие данные и выходы.
    /// </summary>
    public class HubLayersArtifactsQueryContext
    {
        // --- рабочие данные ---

        /// <summary>Сущность задачи.</summary>
        public IssueEntity Issue { get; set; } = new();

        /// <summary>Идентификаторы слоёв проекта.</summary>
        public long[] LayerIds { get; set; } = [];

        /// <summary>Сущности слоёв проекта.</summary>
        public LayerEntity[] Layers { get; set; } = [];

        /// <summary>Базовая ветка.</summary>
        public string BaseBranch { get; set; } = "";

        /// <summary>Аргументы скрипта.</summary>
        public string[] ScriptArgs { get; set; } = [];

        // --- выходы процесса ---

        /// <summary>
        /// Фактический результат процесса — Refs.
        /// </summary>
        public List<LayerRef> Refs { get; set; } = [];

        /// <summary>
        /// Фактический результат процесса — Items.
        /// </summary>
        public List<LayerArtifact> Items { get; set; } = [];

    }

    /// <summary>
    /// Выходной объект процесса HubLayersArtifactsQuery
    /// </summary>
    public class HubLayersArtifactsQueryProcessResult
    {
        /// <summary>
        /// Фактический результат процесса — Refs.
        /// </summary>
        public List<LayerRef> Refs { get; set; } = [];

        /// <summary>
        /// Фактический результат процесса — Items.
        /// </summary>
        public List<LayerArtifact> Items { get; set; } = [];
    }

    /// <summary>
    /// Возможные ошибки, возвращаемые процессом HubLayersArtifactsQuery
    /// </summary>
    public class HubLayersArtifactsQueryErrors
    {
        /// <summary>
        /// Each code's string value comes from nameof, so it always equals the constant's name;
        /// renaming the constant changes the value that callers compare against. The text that
        /// explains the code to a person lives only in the Description attribute.
        /// </summary>
        [Description("Задачи нет — удалена или ссылка устарела")]
        public const string TaskNotFound = nameof(TaskNotFound);

        /// <summary>
        /// This one code covers two cases, a layer missing from the project and a project with no
        /// layers that have a repository, so the code alone does not say which case happened.
        /// </summary>
        [Description("Слоя нет в проекте или у проекта нет слоёв с репозиторием")]
        public const string LayerNotInProject = nameof(LayerNotInProject);
    }
}
