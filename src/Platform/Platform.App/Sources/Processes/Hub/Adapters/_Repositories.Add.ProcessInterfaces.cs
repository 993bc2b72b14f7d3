using System.ComponentModel;
using CRUD.Models.AdapterRepository;
using ELTATIX.Common.Definitions.Stages;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Input for adding a repository. Every member is a plain string with no null checks in this
    /// type.
    /// </summary>
    public class HubAdaptersRepositoriesAddInitObject
    {
        /// <summary>
        /// Название репозитория
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Полное имя репозитория
        /// </summary>
        public string Repo { get; set; }

        /// <summary>
        /// Ветка репозитория
        /// </summary>
        public string MainBranch { get; set; }

        /// <summary>
        /// Путь в репозитории
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Описание методики
        /// </summary>
        public string Description { get; set; }
    }

    public class HubAdaptersRepositoriesAddContext
    {
        /// <summary>
        /// Информация о репозитории
        /// </summary>
        public AdapterRepositoryEntity Repository { get; set; }
    }

    public class HubAdaptersRepositoriesAddProcessResult
    {
        public AdapterRepositoryEntity Repository { get; set; }
    }

    /// <summary>
    /// Each constant's value equals its name and is used as the error code string. The Description
    /// text is the message for that code.
    /// </summary>
    public class HubAdaptersRepositoriesAddErrors
    {
        [Description("Репозиторий с таким именем уже есть в реестре")]
        public const string NameAlreadyExists = "NameAlreadyExists";
    }
}
