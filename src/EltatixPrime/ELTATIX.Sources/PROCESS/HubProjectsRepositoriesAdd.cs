/*
 * Defines the data shapes used when a repository is linked to a project: the ids to link, the
 * context that holds the fetched repository and the link, and a result that returns the link.
 */
using CRUD.Core.Contract;
using CRUD.Models.AdapterRepository;
using CRUD.Models.ProjectRepository;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System.ComponentModel;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Static;
using ELTATIX.Script.Abstractions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    public class HubProjectsRepositoriesAddInitObject
    {
        public long ProjectId { get; set; }
        public long RepositoryId { get; set; }
    }

    public class HubProjectsRepositoriesAddContext
    {
        /// <summary>Репозиторий реестра кода</summary>
        public AdapterRepositoryEntity Repository { get; set; }
        /// <summary>
        /// The project-to-repository link record, the same type that the result returns.
        /// </summary>
        public ProjectRepositoryEntity Link { get; set; }
    }

    public class HubProjectsRepositoriesAddProcessResult
    {
        public ProjectRepositoryEntity Link { get; set; }
    }
}
