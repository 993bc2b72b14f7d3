using System.ComponentModel;
using CRUD.Models.Layer;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Входящие параметры процесса.
    /// </summary>
    public class HubProjectsLayersAddInitObject
    {
        /// <summary>
        /// ID проекта.
        /// </summary>
        public long ProjectId { get; set; }

        /// <summary>
        /// ID слоя в каталоге.
        /// </summary>
        public long LayerId { get; set; }
    }

    /// <summary>
    /// Контекст процесса.
    /// </summary>
    public class HubProjectsLayersAddContext
    {
        /// <summary>
        /// Информация о слое.
        /// </summary>
        public LayerEntity Layer { get; set; }

        /// <summary>
        /// Список ID слоёв проекта.
        /// </summary>
        public long[] ProjectLayerIds { get; set; }

        /// <summary>
        /// ID созданной записи проект-слой.
        /// </summary>
        public long ProjectLayerId { get; set; }
    }

    /// <summary>
    /// Результат выполнения процесса.
    /// </summary>
    public class HubProjectsLayersAddProcessResult
    {
        /// <summary>
        /// ID созданной записи проект-слой.
        /// </summary>
        public long ProjectLayerId { get; set; }

    }

    /// <summary>
    /// Список всех ошибок процесса.
    /// </summary>
    public class HubProjectsLayersAddErrors
    {
        /// <summary>
        /// Each code's string value equals its field name. The Description text is the readable
        /// message kept beside it, so rewording a message leaves the code unchanged.
        /// </summary>
        [Description("Проекта нет — удалён или ссылка устарела")]
        public const string ProjectNotFound = "ProjectNotFound";

        /// <summary>
        /// This is for a repeat link to the same project. A unique layer held by another project is
        /// the case of UniqueLayerAttached.
        /// </summary>
        [Description("Слой уже подключён к проекту")]
        public const string LinkAlreadyExists = "LinkAlreadyExists";

        [Description("Слоя нет — удалён или ссылка устарела")]
        public const string LayerNotFound = "LayerNotFound";

        /// <summary>
        /// Together with SecondUniqueLayer this sets the rule that a unique layer sits in at most
        /// one project, and a project holds at most one unique layer.
        /// </summary>
        [Description("Unique-слой уже принадлежит другому проекту")]
        public const string UniqueLayerAttached = "UniqueLayerAttached";

        [Description("У проекта уже есть unique-слой")]
        public const string SecondUniqueLayer = "SecondUniqueLayer";
    }
}
