/*
 * Holds the input for changing an issue's state: the issue Id, the Status to set and a Comment to
 * go with the change.
 */
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Issue;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    public class HubTasksChangeStateInitObject
    {
        public long Id { get; set; }
        public string Status { get; set; }
        public string Comment { get; set; }
    }
}
