/*
 * Defines the data shapes for a server deploy-sync process. The input names a server by id plus an
 * optional ref. The context holds the loaded server and repository, the resolved ref, the
 * operation id, the log name and the commit. The result returns the operation id, log name and
 * commit, and a single error code, ServerNotFound, is declared.
 */
using ELTATIX.Script.Helpers;
using CRUD.Core.Contract;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Server;
using CRUD.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using SAL.Schema;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    public class HubServersDeploySyncInitObject
    {
        [Required]
        public long ServerId { get; set; }

        /// <summary>
        /// Not marked Required, so it may be null; the context has its own separate Ref field.
        /// </summary>
        public string Ref { get; set; }
    }

    public class HubServersDeploySyncContext
    {
        public CRUD.Models.Server.ServerEntity Server { get; set; }

        public CRUD.Models.AdapterRepository.AdapterRepositoryEntity Repository { get; set; }

        public string Ref { get; set; }

        public long OperationId { get; set; }

        public string LogName { get; set; }

        public string Commit { get; set; }
    }

    public class HubServersDeploySyncProcessResult
    {
        public long OperationId { get; set; }

        public string LogName { get; set; }

        public string Commit { get; set; }
    }

    public class HubServersDeploySyncErrors
    {
        [Description("Сервера нет — удалён или ссылка устарела")]
        public const string ServerNotFound = "ServerNotFound";
    }
}
