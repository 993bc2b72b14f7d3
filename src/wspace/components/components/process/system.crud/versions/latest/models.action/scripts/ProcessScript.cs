/*
 * Holds the data shapes of a CRUD model action process. The init object names a model and an
 * action, carries JSON data and has an optional null-handling flag. The context keeps a JSON
 * result, and the process result is a JObject with no members of its own.
 */
using System;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using CRUD.Core.Contract;
using CRUD.Models;
using SAL.Schema;
using SAL.Schema.Filters;
using ELTATIX.Script.Helpers;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using Newtonsoft.Json;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemCRUDModelsActionInitObject
    {
        public string Model { get; set; }
        public string Action { get; set; }
        public JObject Data { get; set; }
        public bool? NullHandling { get; set; }
    }
    public class SystemCRUDModelsActionContext
    {
        public JObject Result { get; set; }
    }
    public class SystemCRUDModelsActionProcessResult : JObject
    {
    }
}
