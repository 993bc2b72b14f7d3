/*
 * Registers or updates the front handler for a process method, and optionally records the method
 * as a permission in an AUTH catalog and syncs role grants. The steps are stage methods chained
 * through GetNextStage: each one reads InitObject (the request) and Result (the last command
 * reply), and stores working data in Context for later stages. The order is: get the process
 * layer, fetch the method's DTO, validate, then check the catalog if one is given. After that it
 * adds or patches the handler, upserts the catalog, and walks every role once. Each rejected reply
 * sets Error and routes to Failed. Success reports the handler, the roles changed, the artifacts
 * written and any warnings.
 */
using System;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.FrontProcessHandler;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Each public method returns one stage definition, and Start() names the first one. No stage
    /// calls another directly: GetNextStage returns the next stage method, and Context carries
    /// state between stages.
    /// </summary>
    [Process("System.WFM.API.Upsert")]
    public class SystemWFMAPIUpsert : BaseTypedProcess<
        SystemWFMAPIUpsertInitObject, SystemWFMAPIUpsertContext, SystemWFMAPIUpsertProcessResult>, IProcessScript
    {
        public SystemWFMAPIUpsert(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        /// <summary>
        /// This is the layer of this process itself, not the layer of the target method, which is
        /// held in Context.ProcessLayer.
        /// </summary>
        public override string Layer => "system";

        public StartDefinition Start()
            => new StartDefinition("Start") { GetNextStage = () => ProcessLayerGet };

        /// <summary>
        /// Error is set by whichever stage rejected its reply just before routing here.
        /// </summary>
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
                    // Roles echoes the request as given, while NewRoles and RemoveRoles list only
                    // roles whose Allow list was actually edited. Drafts lists the artifacts
                    // written, such as "AUTH/ROLE/admin".
                    return SuccessResult(new SystemWFMAPIUpsertProcessResult()
                    {
                        FrontHandler = Context.FrontHandler,
                        Catalog = InitObject.Catalog,
                        Permission = InitObject.MethodName,
                        Roles = InitObject.Roles,
                        NewRoles = Context.NewRoles,
                        RemoveRoles = Context.RemoveRoles,
                        Drafts = Context.Drafts,
                        Warnings = Context.Warnings,
                    });
                }
            };

        public SubDefinition<SystemCommonWFMProcessGetLayerInitObject, SystemCommonWFMProcessGetLayerProcessResult>
            ProcessLayerGet()
            => new SubDefinition<SystemCommonWFMProcessGetLayerInitObject, SystemCommonWFMProcessGetLayerProcessResult>(
                    "Получаем слой процесса")
                {
                    GetData = (stage) =>
                    {
                        return new SystemCommonWFMProcessGetLayerInitObject()
                        {
                            ProcessName = InitObject.MethodName
                        };
                    },
                    GetNextStage = (result) =>
                    {
                        // The layer found here is sent to validation and saved on the handler. Any
                        // catalog or role in a different layer is rejected or skipped.
                        Context.ProcessLayer = result.Layer;
                        // The accumulators are created here, before any stage adds to them. Later
                        // stages and Success use them unconditionally, so without this they would
                        // be null.
                        Context.NewRoles = new JArray();
                        Context.RemoveRoles = new JArray();
                        Context.Drafts = new JArray();
                        Context.Warnings = new JArray();
                        return DtoGet;
                    },
                    GetNextErrorStage = () => Failed
                };

        public CommandDefinition DtoGet()
            => new CommandDefinition("Контракт метода из процесса", "WFM.Back.ProcessAssembly.GetDTO")
            {
                GetData = (stage) => new { ProcessName = InitObject.MethodName },
                GetNextStage = () =>
                {
                    // The DTO is expected to carry CommandDTO, ResultDTO and ErrorsDTO arrays.
                    // Validation, add and patch all read them from here.
                    Context.Dto = Result.ToObject<JObject>();
                    return FrontHandlerValidate;
                }
            };

        public CommandDefinition FrontHandlerValidate()
            => new CommandDefinition("Проверяем метод", "Dynamic.Validate")
            {
                GetData = (stage) => new
                {
                    Artifact = new { Module = "FPH", Type = "FRONT", Name = "" },
                    SourceData = new
                    {
                        CommandDTO = Context.Dto["CommandDTO"],
                        ResultDTO = Context.Dto["ResultDTO"],
                        ErrorsDTO = Context.Dto["ErrorsDTO"],
                        HandlerType = InitObject.HandlerType,
                        Method = InitObject.MethodName,
                        ProcessName = InitObject.MethodName,
                        SaveCompleted = InitObject.SaveCompleted,
                        SaveManual = InitObject.SaveManual,
                        Channels = InitObject.Channels,
                        Layer = Context.ProcessLayer
                    }
                },
                GetNextStage = () =>
                {
                    // Validation runs before anything is written, so an invalid method ends with
                    // no changes. The message joins the errors, so method "M" with errors e1 and
                    // e2 gives "M: e1; e2".
                    if ((bool)Result["Success"] == false)
                    {
                        Error = SALError.Create("MethodInvalid",
                            InitObject.MethodName + ": " + string.Join("; ",
                                Result["Errors"].Select(e => (string)e)));
                        return Failed;
                    }
                    // When a catalog is named, it is loaded and layer-checked before the handler
                    // is touched. A missing or foreign catalog therefore fails with nothing
                    // written.
                    if (string.IsNullOrEmpty(InitObject.Catalog))
                        return FrontHandlerGet;
                    return CatalogGet;
                }
            };

        public CRUDQueryFirst<FrontProcessHandlerEntity> FrontHandlerGet()
            => new CRUDQueryFirst<FrontProcessHandlerEntity>("Получаем FrontHandler")
            {
                GetData = (stage) =>
                {
                    // The handler is matched only by its Method field equal to the method name.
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
                    Context.FrontHandler = result.Model;
                    // A null model means no handler matched, so one is created; otherwise the
                    // found handler is patched by its Id.
                    if (Context.FrontHandler == null)
                        return FrontHandlerAdd;
                    return FrontHandlerUpdate;
                }
            };

        public CRUDAdd<FrontProcessHandlerEntity> FrontHandlerAdd()
            => new CRUDAdd<FrontProcessHandlerEntity>("Добавляем FrontHandler")
            {
                GetData = (stage) =>
                {
                    // Both Method and ProcessName take the method name. Channels is stored as
                    // given, even when it is null.
                    return new FrontProcessHandlerEntity()
                    {
                        CommandDto = (JArray)Context.Dto["CommandDTO"],
                        ResultDto = (JArray)Context.Dto["ResultDTO"],
                        ErrorsDto = (JArray)Context.Dto["ErrorsDTO"],
                        HandlerType = InitObject.HandlerType,
                        Method = InitObject.MethodName,
                        ProcessName = InitObject.MethodName,
                        SaveCompleted = InitObject.SaveCompleted,
                        SaveManual = InitObject.SaveManual,
                        Channels = InitObject.Channels,
                        Layer = Context.ProcessLayer
                    };
                },
                GetNextStage = (result) =>
                {
                    Context.FrontHandler = result.Model;
                    // Without a catalog the role sync is skipped as well, because the role loop is
                    // reached only through CatalogUpsert.
                    if (string.IsNullOrEmpty(InitObject.Catalog))
                        return Success;
                    return CatalogUpsert;
                }
            };

        public CommandDefinition CatalogUpsert()
            => new CommandDefinition("Записываем право в каталог", "Dynamic.Upsert")
            {
                GetData = (stage) =>
                {
                    // Дубли не храним: при повторе правится описание
                    // существующей записи.
                    var artifact = (JObject)Context.CatalogFile.DeepClone();
                    // A catalog with no Permissions array gets a new empty one, which is written
                    // back onto the clone below.
                    var permissions = artifact["Permissions"] as JArray ?? new JArray();
                    var existing = permissions.FirstOrDefault(
                        p => (string)p["StrId"] == InitObject.MethodName);
                    // Only the first entry whose StrId matches is updated. Its Kind is forced to
                    // "method", and a null Description becomes an empty string.
                    if (existing == null)
                        permissions.Add(JObject.FromObject(new
                        {
                            StrId = InitObject.MethodName,
                            Kind = "method",
                            Description = InitObject.Description ?? ""
                        }));
                    else
                    {
                        existing["Kind"] = "method";
                        existing["Description"] = InitObject.Description ?? "";
                    }
                    artifact["Permissions"] = permissions;
                    Context.CatalogFile = artifact;
                    return new
                    {
                        Artifact = new { Module = "AUTH", Type = "CATALOG", Name = InitObject.Catalog },
                        SourceData = artifact
                    };
                },
                GetNextStage = () =>
                {
                    if ((bool)Result["Success"] == false)
                    {
                        Error = SALError.Create("CatalogUpsertFailed",
                            string.Join("; ", Result["Errors"].Select(e => (string)e)));
                        return Failed;
                    }
                    // The catalog is recorded as a written draft only after the upsert reports
                    // success.
                    Context.Drafts.Add("AUTH/CATALOG/" + InitObject.Catalog);
                    // A null Roles skips role sync entirely. An empty array differs: every role in
                    // the layer then loses an explicit grant of the method.
                    if (InitObject.Roles == null)
                        return Success;
                    return RolesGetAll;
                }
            };

        public CommandDefinition RolesGetAll()
            => new CommandDefinition("Получаем роли", "Auth.Role.GetAll")
            {
                GetData = (stage) => { return new { }; },
                GetNextStage = () =>
                {
                    // The queue holds the names of all roles, not just the requested ones. Roles
                    // left out of the request are checked so their grant can be removed.
                    Context.RoleQueue = new JArray(
                        ((JArray)Result["Roles"]).Select(role => (string)role["Name"]));
                    return RoleNext;
                }
            };

        public TransformDefinition RoleNext()
            => new TransformDefinition("Следующая роль")
            {
                GetNextStage = () =>
                {
                    // On an empty queue First is null, and the cast yields a null role name. That
                    // null is what ends the loop.
                    Context.CurrentRole = (string)Context.RoleQueue.First;
                    // The anonymous-role check runs once, after the last role, and only when an
                    // Http channel is present and not JSON null. Otherwise an empty queue goes
                    // straight to Success.
                    if (Context.CurrentRole == null)
                        if (InitObject.Channels?["Http"] != null
                            && InitObject.Channels["Http"].Type != JTokenType.Null)
                            return AnonymousRolesGet;
                    if (Context.CurrentRole == null)
                        return Success;
                    ((JArray)Context.RoleQueue).First.Remove();
                    return RoleGet;
                }
            };

        public CommandDefinition AnonymousRolesGet()
            => new CommandDefinition("Роли анонимной учётки", "Auth.User.Get")
            {
                GetData = (stage) => new { UserId = 0 },
                GetNextStage = () =>
                {
                    // These roles are read from "Value", whereas the role list uses "Name". With
                    // requested Roles ["admin"] and account roles ["guest"], no match is found, so
                    // a warning is added. The run still ends in Success.
                    var anonymousRoles = ((JArray)Result["Roles"])
                        .Select(role => (string)role["Value"]).ToArray();
                    if (!(InitObject.Roles ?? Array.Empty<string>()).Any(
                            role => anonymousRoles.Contains(role)))
                        Context.Warnings.Add(
                            $"Http-путь зовётся от анонимной учётки, а право '{InitObject.MethodName}' " +
                            $"не выдано ни одной её роли ({string.Join(", ", anonymousRoles)}) — путь ответит 403");
                    return Success;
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
                    // Missing roles and roles from another layer are left unwritten and do not
                    // appear in NewRoles or RemoveRoles.
                    if ((bool)Result["Found"] == false)
                        return RoleNext;
                    if ((string)Result["Layer"] != Context.ProcessLayer)
                        // Чужие роли не трогаются — просто пропускаем.
                        return RoleNext;
                    // The role is cloned so its edits go only into Context.RoleFile, which
                    // RoleUpsert sends as the new content.
                    var role = (JObject)Result["SourceData"].DeepClone();
                    var allow = role["Allow"] as JArray ?? new JArray();
                    var hasExact = allow.Any(
                        item => (string)item == InitObject.MethodName);
                    // Право, уже закрытое маской «prefix.*», не дублируется.
                    var hasWildcard = allow.Any(
                        item => ((string)item).EndsWith(".*")
                            && InitObject.MethodName.StartsWith(
                                ((string)item).Substring(0, ((string)item).Length - 1)));
                    // A mask covers the method when the method starts with the mask minus its "*".
                    // Mask "Sales.*" gives "Sales.", so "Sales.Order.Get" is covered.
                    var has = hasExact || hasWildcard;
                    // The wanted state is whether the current role is listed in the requested
                    // Roles.
                    var want = (InitObject.Roles ?? Array.Empty<string>())
                        .Contains(Context.CurrentRole);
                    // When the wanted state equals the current state, nothing changes. This
                    // includes a wanted grant already covered by a mask, so no exact entry is
                    // added then.
                    if (has == want)
                        return RoleNext;
                    // This case is a role that should lose the method but holds it only through a
                    // mask.
                    if (!want && !hasExact)
                    {
                        // Роль получает право только через маску — маски здесь
                        // не правятся; предупреждаем и идём к следующей роли.
                        Context.Warnings.Add(
                            $"Роль '{Context.CurrentRole}' получает '{InitObject.MethodName}' по маске — " +
                            $"снять право можно только правкой маски в роли");
                        return RoleNext;
                    }
                    // This branch is reached only when the method is wanted and neither an exact
                    // entry nor a mask covers it.
                    if (want)
                    {
                        // The method is appended as an exact entry in the role's Allow list.
                        allow.Add(InitObject.MethodName);
                        Context.NewRoles.Add(Context.CurrentRole);
                    }
                    else
                    {
                        // Снимаем только явную запись: покрытую маской
                        // не трогаем (см. предупреждение выше).
                        foreach (var item in allow.Where(
                                     item => (string)item == InitObject.MethodName).ToList())
                            item.Remove();
                        // The role is listed as removed even when a mask in it still covers the
                        // method.
                        Context.RemoveRoles.Add(Context.CurrentRole);
                    }
                    role["Allow"] = allow;
                    // The edited clone is written through the upsert stage that follows.
                    Context.RoleFile = role;
                    return RoleUpsert;
                }
            };

        public CommandDefinition RoleUpsert()
            => new CommandDefinition("Записываем роль", "Dynamic.Upsert")
            {
                GetData = (stage) => new
                {
                    Artifact = new { Module = "AUTH", Type = "ROLE", Name = Context.CurrentRole },
                    SourceData = Context.RoleFile
                },
                GetNextStage = () =>
                {
                    // A failed write ends the whole run at Failed. The handler, the catalog and
                    // any roles written before it stay as written.
                    if ((bool)Result["Success"] == false)
                    {
                        Error = SALError.Create("RoleUpsertFailed",
                            Context.CurrentRole + ": " + string.Join("; ",
                                Result["Errors"].Select(e => (string)e)));
                        return Failed;
                    }
                    Context.Drafts.Add("AUTH/ROLE/" + Context.CurrentRole);
                    return RoleNext;
                }
            };

        public CRUDUpdate<FrontProcessHandlerEntity> FrontHandlerUpdate()
            => new CRUDUpdate<FrontProcessHandlerEntity>("Обновляем FrontHandler")
            {
                GetData = (stage) =>
                {
                    // The patch targets the found handler's Id and overwrites the DTOs, type,
                    // names, save flags and layer with the current request values.
                    var patch = CRUDPatch.Of<FrontProcessHandlerEntity>(Context.FrontHandler.Id)
                        .Set(x => x.CommandDto, (JArray)Context.Dto["CommandDTO"])
                        .Set(x => x.ResultDto, (JArray)Context.Dto["ResultDTO"])
                        .Set(x => x.ErrorsDto, (JArray)Context.Dto["ErrorsDTO"])
                        .Set(x => x.HandlerType, InitObject.HandlerType)
                        .Set(x => x.Method, InitObject.MethodName)
                        .Set(x => x.ProcessName, InitObject.MethodName)
                        .Set(x => x.SaveCompleted, InitObject.SaveCompleted)
                        .Set(x => x.SaveManual, InitObject.SaveManual)
                        .Set(x => x.Layer, Context.ProcessLayer);
                    // Channels is patched only when given, so a null keeps the stored channels. In
                    // contrast, a newly added handler takes Channels even when it is null.
                    if (InitObject.Channels != null)
                        patch = patch.Set(x => x.Channels, InitObject.Channels);
                    return patch;
                },
                GetNextStage = (result) =>
                {
                    Context.FrontHandler = result.Model;
                    // The branching here is the same as after adding a handler, so the catalog and
                    // role steps run the same way for new and existing handlers.
                    if (string.IsNullOrEmpty(InitObject.Catalog))
                        return Success;
                    return CatalogUpsert;
                }
            };

        public CommandDefinition CatalogGet()
            => new CommandDefinition("Получаем каталог прав", "Dynamic.Artifact.Get")
            {
                GetData = (stage) => new
                {
                    Artifact = new { Module = "AUTH", Type = "CATALOG", Name = InitObject.Catalog }
                },
                GetNextStage = () =>
                {
                    // A missing catalog fails the run here, before the handler or any role is
                    // written.
                    if ((bool)Result["Found"] == false)
                    {
                        Error = SALError.Create("CatalogNotFound",
                            $"Каталог прав '{InitObject.Catalog}' не найден среди артефактов AUTH/CATALOG");
                        return Failed;
                    }
                    // The catalog must belong to the same layer as the target process.
                    if ((string)Result["Layer"] != Context.ProcessLayer)
                    {
                        Error = SALError.Create("CatalogForeignLayer",
                            $"Каталог '{InitObject.Catalog}' принадлежит слою '{Result["Layer"]}', " +
                            $"процесс — слою '{Context.ProcessLayer}'");
                        return Failed;
                    }
                    // The loaded catalog content is kept so CatalogUpsert can edit a clone of it
                    // later.
                    Context.CatalogFile = (JObject)Result["SourceData"];
                    return FrontHandlerGet;
                }
            };
    }
}
