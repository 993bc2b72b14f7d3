/*
 * Plain data holders for WFMAPIUpsert. The input carries a method name, a description, a handler
 * type, two save flags, a catalog, a role list and a channels JSON object. The context holds one
 * entity plus JSON objects, arrays and strings. All members are settable auto-properties, so the
 * reference-typed ones stay null until assigned.
 */
using CRUD.Models.FrontProcessHandler;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Входные данные WFMAPIUpsert.
    /// </summary>
    public class SystemWFMAPIUpsertInitObject
    {
        public string MethodName { get; set; }
        public string Description { get; set; }
        public string HandlerType { get; set; }
        public bool SaveCompleted { get; set; }
        public bool SaveManual { get; set; }
        public string Catalog { get; set; }
        public string[] Roles { get; set; }
        public JObject Channels { get; set; }
    }

    /// <summary>
    /// Контекст WFMAPIUpsert.
    /// </summary>
    public class SystemWFMAPIUpsertContext
    {
        public string ProcessLayer { get; set; }
        public JObject Dto { get; set; }
        public FrontProcessHandlerEntity FrontHandler { get; set; }
        public JObject CatalogFile { get; set; }
        public JArray RoleQueue { get; set; }
        public string CurrentRole { get; set; }
        public JObject RoleFile { get; set; }
        public JArray NewRoles { get; set; }
        public JArray RemoveRoles { get; set; }
        public JArray Drafts { get; set; }
        public JArray Warnings { get; set; }
    }
}
