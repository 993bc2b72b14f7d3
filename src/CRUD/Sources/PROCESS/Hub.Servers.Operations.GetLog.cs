/*
 * Declares the data shapes for reading part of a server operation's log: the input names an
 * operation and an offset, the context holds the loaded operation, its server and a log object,
 * and the result returns a text chunk, an offset, existence and finished flags, and a status.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;

namespace ELTATIX.Sources.PROCESS
{
    public class HubServersOperationsGetLogInitObject
    {
        public long OperationId { get; set; }
        public long Offset { get; set; }
    }

    public class HubServersOperationsGetLogContext
    {
        public ServerOperationEntity Operation { get; set; }
        public ServerEntity Server { get; set; }
        public JObject Log { get; set; }
    }

    public class HubServersOperationsGetLogProcessResult
    {
        public string Chunk { get; set; }
        public long Offset { get; set; }
        public bool Exists { get; set; }
        public bool Finished { get; set; }
        public string Status { get; set; }
    }
}
