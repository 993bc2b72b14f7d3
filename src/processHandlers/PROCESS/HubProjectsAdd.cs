/*
 * Declares the input, context, result and error-code types for adding a project from a name and
 * description. The context and the result each carry only the new project's id. NameAlreadyExists
 * is the error code for a project name that is already taken.
 */
using CRUD.Core.Contract;
using CRUD.Models.Project;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System.ComponentModel;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    public class HubProjectsAddInitObject
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class HubProjectsAddContext
    {
        public long ProjectId { get; set; }
    }

    public class HubProjectsAddProcessResult
    {
        public long ProjectId { get; set; }
    }

    public class HubProjectsAddErrors
    {
        [Description("Проект с таким именем уже есть")]
        public const string NameAlreadyExists = "NameAlreadyExists";
    }
}
