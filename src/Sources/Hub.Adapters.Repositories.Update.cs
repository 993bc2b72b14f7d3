using System.ComponentModel;
using CRUD.Models.AdapterRepository;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Входные данные
    /// </summary>
    public class HubAdaptersRepositoriesUpdateInitObject
    {
        /// <summary>
        /// Id selects the entry. The input has no Name, so the registry name cannot be changed
        /// through it.
        /// </summary>
        public long Id { get; set; }
        public string Repo { get; set; }
        public string MainBranch { get; set; }
        public string Path { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Ошибки процесса
    /// </summary>
    public class HubAdaptersRepositoriesUpdateErrors
    {
        /// <summary>
        /// The constant's value is the error code. The Description holds the human-readable text.
        /// </summary>
        [Description("Репозитория нет — удалён или ссылка устарела")]
        public const string RepositoryNotFound = "RepositoryNotFound";
    }

    /// <summary>
    /// Процессный контекст
    /// </summary>
    public class HubAdaptersRepositoriesUpdateContext
    {
        /// <summary>
        /// Обновлённый репозиторий
        /// </summary>
        public AdapterRepositoryEntity Repository { get; set; }
    }

    /// <summary>
    /// Выходные данные
    /// </summary>
    public class HubAdaptersRepositoriesUpdateProcessResult
    {
        /// <summary>
        /// Обновлённый репозиторий
        /// </summary>
        public AdapterRepositoryEntity Repository { get; set; }
    }
}
