using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Ошибки процесса — в одном месте вместо строк в шагах.
    /// Значение каждой ошибки совпадает с её именем.
    /// </summary>
    public class HubCommonReleasesBranchesCreateErrors
    {
        /// <summary>
        /// The value must stay equal to the constant's name, so rename both together.
        /// </summary>
        [Description("Проекта нет — удалён или ссылка устарела")]
        public const string ProjectNotFound = "ProjectNotFound";

        [Description("Платформа режет только ветки rel/{ver} и hotfix/*")]
        public const string BranchNameInvalid = "BranchNameInvalid";

        [Description("Ветка режется только от dev или master")]
        public const string BranchBaseInvalid = "BranchBaseInvalid";

        /// <summary>
        /// This covers a project whose layers all lack a repository, not only a project with no
        /// layers.
        /// </summary>
        [Description("У проекта нет слоёв с репозиторием")]
        public const string ProjectHasNoLayers = "ProjectHasNoLayers";

        [Description("Репозитория нет в реестре кода")]
        public const string RepositoryNotFound = "RepositoryNotFound";
    }
}
