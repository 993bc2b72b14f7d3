/*
 * Gathers what an editing form needs for one API method, named by InitObject.MethodName. It looks
 * up the method's FrontProcessHandler record; when there is none it asks
 * WFM.Back.ProcessAssembly.GetDTO for the process contract. It then collects all AUTH catalog
 * names, the first AUTH catalog that Dynamic.GetDependents lists for the method's FPH/FRONT path,
 * and, by walking the roles one at a time, the roles whose Allow list grants the method. Success
 * merges these, taking the DTO fields from the record when it exists and from the fetched contract
 * otherwise.
 */
using System;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Artifact;
using CRUD.Models.FrontProcessHandler;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemWFMAPIGetRelatedDataContext
    {
        public FrontProcessHandlerEntity FrontHandler { get; set; }
        public JObject Dto { get; set; }
        public JArray Catalogs { get; set; }
        public string Catalog { get; set; }
        public JArray Roles { get; set; }
        /// <summary>
        /// Names still to visit; RoleNext removes one from the front per pass and ends the loop
        /// once it is empty.
        /// </summary>
        public JArray RoleQueue { get; set; }
        public string CurrentRole { get; set; }
        /// <summary>
        /// One entry per role granting the method: the role name, the matching Allow item and the
        /// artifact's Layer.
        /// </summary>
        public JArray PermissionRoles { get; set; }
    }

    [Process("System.WFM.API.GetRelatedData")]
    public class SystemWFMAPIGetRelatedData : BaseTypedProcess<
        SystemWFMAPIGetRelatedDataInitObject, SystemWFMAPIGetRelatedDataContext, SystemWFMAPIGetRelatedDataProcessResult>, IProcessScript
    {
        public SystemWFMAPIGetRelatedData(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "system";

        public StartDefinition Start()
            => new StartDefinition("Start") { GetNextStage = () => FrontHandlerGet };

        public EndDefinition Failed()
            => new EndDefinition("Failed")
            {
                GetData = (stage) => { return FailedResult(Error); }
            };

        public EndDefinition Success()
            => new EndDefinition("Success")
            {
                GetData = (stage) =>
                {
                    // Метод уже заведён — всё из его FrontHandler; нет — контракт из процесса
                    var handler = Context.FrontHandler;
                    // Channels, HandlerType, SaveManual and SaveCompleted exist only on the
                    // record, so they are null when the contract came from DtoGet; with neither
                    // record nor contract the DTO fields are null too.
                    return SuccessResult(new SystemWFMAPIGetRelatedDataProcessResult()
                    {
                        Roles = Context.Roles,
                        PermissionRoles = Context.PermissionRoles,
                        Catalogs = Context.Catalogs,
                        Catalog = Context.Catalog,
                        CommandDTO = handler != null ? handler.CommandDto : Context.Dto?["CommandDTO"] as JArray,
                        ResultDTO = handler != null ? handler.ResultDto : Context.Dto?["ResultDTO"] as JArray,
                        ErrorsDTO = handler != null ? handler.ErrorsDto : Context.Dto?["ErrorsDTO"] as JArray,
                        Channels = handler?.Channels,
                        HandlerType = handler?.HandlerType,
                        SaveManual = handler?.SaveManual,
                        SaveCompleted = handler?.SaveCompleted,
                    });
                }
            };

        public CRUDQueryFirst<FrontProcessHandlerEntity> FrontHandlerGet()
            => new CRUDQueryFirst<FrontProcessHandlerEntity>("Получаем FrontHandler")
            {
                GetData = (stage) =>
                {
                    return new CRUDQueryFirstRequest
                    {
                        Filter = Filter("And",
                            Condition("string", "Method", "Equal", InitObject.MethodName)
                        ),
                        Default = true
                    };
                },
                GetNextStage = (result) =>
                {
                    // A null Model is read as no record and leads to DtoGet; a found record skips
                    // straight to CatalogsGet.
                    Context.FrontHandler = result.Model;
                    if (Context.FrontHandler == null)
                        return DtoGet;
                    return CatalogsGet;
                }
            };

        public CommandDefinition DtoGet()
            => new CommandDefinition("Контракт метода из процесса", "WFM.Back.ProcessAssembly.GetDTO")
            {
                GetData = (stage) => new { ProcessName = InitObject.MethodName },
                GetNextStage = () =>
                {
                    // Result holds the command's answer; its CommandDTO, ResultDTO and ErrorsDTO
                    // arrays are read later by Success.
                    Context.Dto = Result.ToObject<JObject>();
                    return CatalogsGet;
                },
                // Процесса с таким именем нет — контракт пустой, форма заполняется с нуля
                GetNextErrorStage = () =>
                {
                    // Clearing Error and returning CatalogsGet carries on with the remaining
                    // stages; Context.Dto stays null, so Success reports null DTO arrays.
                    Error = null;
                    return CatalogsGet;
                }
            };

        public CRUDQuery<ArtifactEntity> CatalogsGet()
            => new CRUDQuery<ArtifactEntity>("Каталоги прав")
            {
                GetData = (stage) => new CRUDQueryRequest
                {
                    Filter = Filter("And",
                        Condition("string", "Project", "Equal", "AUTH"),
                        Condition("string", "Category", "Equal", "CATALOG")
                    )
                },
                GetNextStage = (result) =>
                {
                    // The Ids of all AUTH/CATALOG artifacts, with duplicates removed and sorted
                    // ascending, form the catalog list regardless of this method.
                    Context.Catalogs = new JArray(result.Models
                        .Select(row => row.Id).Distinct().OrderBy(name => name));
                    return CatalogGet;
                }
            };

        public CommandDefinition CatalogGet()
            => new CommandDefinition("Каталог, где объявлено право метода", "Dynamic.GetDependents")
            {
                GetData = (stage) => new
                {
                    path = new { Project = "FPH", Category = "FRONT", Name = InitObject.MethodName },
                    listName = "Logical"
                },
                GetNextStage = () =>
                {
                    // Takes the TypeName of the first AUTH/CATALOG row in the Logical list, or
                    // null when there is none; any further matching catalog is ignored.
                    Context.Catalog = Result["Logical"]
                        .Where(row => (string)row["Project"] == "AUTH" && (string)row["Category"] == "CATALOG")
                        .Select(row => (string)row["TypeName"])
                        .FirstOrDefault();
                    return RolesGetAll;
                }
            };

        public CommandDefinition RolesGetAll()
            => new CommandDefinition("Получаем роли", "Auth.Role.GetAll")
            {
                GetData = (stage) => { return new { }; },
                GetNextStage = () =>
                {
                    Context.Roles = (JArray)Result["Roles"];
                    // The queue holds only role names copied from Roles, so the loop can consume
                    // it while Roles stays intact for the result; PermissionRoles starts empty on
                    // each run.
                    Context.RoleQueue = new JArray(
                        Context.Roles.Select(role => (string)role["Name"]));
                    Context.PermissionRoles = new JArray();
                    return RoleNext;
                }
            };

        public TransformDefinition RoleNext()
            => new TransformDefinition("Следующая роль")
            {
                GetNextStage = () =>
                {
                    // JArray.First is null on an empty queue, which ends the loop at Success;
                    // otherwise the head is removed so each role is visited once, and RoleGet
                    // returns here.
                    Context.CurrentRole = (string)Context.RoleQueue.First;
                    if (Context.CurrentRole == null)
                        return Success;
                    Context.RoleQueue.First.Remove();
                    return RoleGet;
                }
            };

        public CommandDefinition RoleGet()
            => new CommandDefinition("Получаем файл роли", "Dynamic.Artifact.Get")
            {
                GetData = (stage) => new
                {
                    Artifact = new { Module = "AUTH", Type = "ROLE", Name = Context.CurrentRole }
                },
                GetNextStage = () =>
                {
                    // A role name with no artifact is skipped without adding anything.
                    if ((bool)Result["Found"] == false)
                        return RoleNext;
                    // A missing Allow acts as an empty list. Example with MethodName
                    // "Billing.Invoice.Get": the item "Billing.*" loses its final "*" to give
                    // "Billing.", which the name starts with, so it matches; the first matching
                    // item in list order becomes Permission.
                    var allow = Result["SourceData"]["Allow"] as JArray ?? new JArray();
                    // Право даётся явной записью или маской «prefix.*» — как их читает System.WFM.API.Upsert
                    var grant = allow.Select(item => (string)item).FirstOrDefault(
                        item => item == InitObject.MethodName
                            || (item.EndsWith(".*") && InitObject.MethodName.StartsWith(item.Substring(0, item.Length - 1))));
                    // Layer is the one Dynamic.Artifact.Get reported for this role's file.
                    if (grant != null)
                        Context.PermissionRoles.Add(new JObject
                        {
                            ["Role"] = Context.CurrentRole,
                            ["Permission"] = grant,
                            ["Layer"] = Result["Layer"]
                        });
                    return RoleNext;
                }
            };
    }
}
