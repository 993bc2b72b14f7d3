/*
 * Error codes for the branch-delete process, each a string constant equal to its own name, with a
 * Russian text attached through DescriptionAttribute.
 */
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{

    public class HubCommonReleasesBranchesDeleteErrors
    {
        [Description("Проекта нет — удалён или ссылка устарела")]
        public const string ProjectNotFound = "ProjectNotFound";
        [Description("Платформа удаляет только свои ветки rel/{ver} и hotfix/*")]
        public const string BranchNameInvalid = "BranchNameInvalid";
        [Description("Слоя нет среди слоёв проекта с репозиторием")]
        public const string LayerNotFound = "LayerNotFound";
        [Description("Репозитория нет в реестре кода")]
        public const string RepositoryNotFound = "RepositoryNotFound";
    }
}
