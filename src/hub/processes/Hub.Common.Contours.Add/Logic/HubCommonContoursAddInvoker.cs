/*
 * Defines the Hub.Common.Contours.Add process, which validates its input and then writes one
 * contour record to the database, with no deployment or certificate steps. Stages chain through
 * GetNextStage: Start, ParamsValidate, ServerCheck, ProjectCheck, ServerProjectGet,
 * ContourGetByName, ContourAdd, then Success. Every stage that rejects the request first assigns
 * Error with a code from HubCommonContoursAddErrors and then returns Failed, whose end data is
 * built from that Error. All stages read the same InitObject, and the only Context value,
 * ContourId, is written by ContourAdd and read by Success, so Success must be reached through
 * ContourAdd.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Input of the process; Mode decides whether ParamsValidate requires Branch or AppVersion, and
    /// all fields are copied unchanged into the new record by ContourAdd.
    /// </summary>
    public class HubCommonContoursAddInitObject
    {
        /// <summary>
        /// Id сервера, на котором контур создаётся
        /// </summary>
        public long ServerId { get; set; }

        /// <summary>
        /// Id проекта — должен быть развёрнут на этом сервере через Hub.Servers.Projects.Add
        /// </summary>
        public long ProjectId { get; set; }

        /// <summary>
        /// Имя контура (префикс в домене)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Полный домен контура
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Нестандартный контур: dynamic или sealed; пусто — стандартный
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// Ветка сборки для dynamic-контура
        /// </summary>
        public string Branch { get; set; }

        /// <summary>
        /// Версия релиза для sealed-контура
        /// </summary>
        public string AppVersion { get; set; }
    }

    /// <summary>
    /// State carried between stages; ContourId stays at its default of zero until ContourAdd
    /// succeeds.
    /// </summary>
    public class
        HubCommonContoursAddContext
    {
        /// <summary>
        /// Id созданного контура
        /// </summary>
        public long ContourId { get; set; }
    }

    /// <summary>
    /// Payload of the Success end stage, filled from Context.ContourId.
    /// </summary>
    public class
        HubCommonContoursAddProcessResult
    {
        /// <summary>
        /// Id созданного контура
        /// </summary>
        public long ContourId { get; set; }
    }

    /// <summary>
    /// Error codes passed to SALError.Create; each constant's value equals its name, and the
    /// Description attribute carries the readable text.
    /// </summary>
    public class HubCommonContoursAddErrors
    {
        /// <summary>
        /// Сервера нет — удалён или ссылка устарела
        /// </summary>
        [System.ComponentModel.Description("Сервера нет — удалён или ссылка устарела")]
        public const string ServerNotFound =
            "ServerNotFound";

        /// <summary>
        /// Проекта нет — удалён или ссылка устарела
        /// </summary>
        [System.ComponentModel.Description("Проекта нет — удалён или ссылка устарела")]
        public const string ProjectNotFound =
            "ProjectNotFound";

        /// <summary>
        /// Для dynamic-контура обязательна ветка
        /// </summary>
        [System.ComponentModel.Description("Для dynamic-контура обязательна ветка")]
        public const string BranchRequired =
            "BranchRequired";

        /// <summary>
        /// Для sealed-контура обязательна версия
        /// </summary>
        [System.ComponentModel.Description("Для sealed-контура обязательна версия")]
        public const string AppVersionRequired =
            "AppVersionRequired";

        /// <summary>
        /// Проект не развёрнут на сервере — сначала Hub.Servers.Projects.Add
        /// </summary>
        [System.ComponentModel.Description("Проект не развёрнут на сервере — сначала Hub.Servers.Projects.Add")]
        public const string ServerProjectMissing =
            "ServerProjectMissing";

        /// <summary>
        /// Контур с таким именем у пары сервер-проект уже есть
        /// </summary>
        [System.ComponentModel.Description("Контур с таким именем у пары сервер-проект уже есть")]
        public const string ContourAlreadyExists =
            "ContourAlreadyExists";
    }

    /// <summary>
    /// Создание контура. Только запись контура в базу.
    /// </summary>
    [Process("Hub.Common.Contours.Add")]
    public partial class
        HubCommonContoursAdd(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session)
            : BaseTypedProcess<HubCommonContoursAddInitObject, HubCommonContoursAddContext,
                HubCommonContoursAddProcessResult>(initObject, session), IProcessScript
    {
        /// <summary>
        /// Layer name reported by this process, fixed to platform.
        /// </summary>
        public override string Layer
        {
            get { return "platform"; }
        }

        /// <summary>
        /// Стартовый этап
        /// </summary>
        public StartDefinition Start()
        {
            // Entry point; it does no work and hands straight to ParamsValidate.
            return new StartDefinition("Start")
            {
                GetNextStage = () => ParamsValidate
            };
        }

        /// <summary>
        /// Ошибочный этап
        /// </summary>
        public EndDefinition Failed()
        {
            // Reached from any rejecting stage; relies on that stage having assigned Error just
            // before returning Failed.
            return new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };
        }

        /// <summary>
        /// Успешный этап
        /// </summary>
        public EndDefinition Success()
        {
            // Returns the Id of the contour inserted by ContourAdd, read from Context.
            return new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubCommonContoursAddProcessResult()
                {
                    ContourId = Context.ContourId
                })
            };
        }

        public TransformDefinition ParamsValidate()
        {
            // Checks only mode-specific requirements; Name, Domain and the Ids are not validated
            // here, and the Ids are checked against the database in later stages.
            return new TransformDefinition("Проверяем режим контура")
            {
                GetNextStage = () =>
                {
                    // Mode is matched by exact string comparison, so any other value, including
                    // null, empty or differently cased text such as Dynamic, skips both checks and
                    // is treated as a standard contour. A dynamic contour with a null, empty or
                    // whitespace Branch fails here.
                    if (InitObject.Mode == "dynamic" && string.IsNullOrWhiteSpace(InitObject.Branch))
                    {
                        Error = SAL.Abstractions.SALError.Create(HubCommonContoursAddErrors.BranchRequired,
                            "Для dynamic-контура обязательна ветка Branch");
                        return Failed;
                    }

                    // Same rule for sealed: AppVersion must hold non-whitespace text, while Branch
                    // is not checked for this mode.
                    if (InitObject.Mode == "sealed" && string.IsNullOrWhiteSpace(InitObject.AppVersion))
                    {
                        Error = SAL.Abstractions.SALError.Create(HubCommonContoursAddErrors.AppVersionRequired,
                            "Для sealed-контура обязательна версия AppVersion");
                        return Failed;
                    }

                    // No further input checks; the server's existence is looked up next.
                    return ServerCheck;
                }
            };
        }

        /// <summary>
        /// Сервер, на котором создаётся контур
        /// </summary>
        public CRUDGet<CRUD.Models.Server.ServerEntity>
            ServerCheck()
        {
            // Loads the server by Id only to confirm it exists; the loaded entity is not used by
            // later stages, and success moves on to ProjectCheck.
            return new
                CRUDGet<CRUD.Models.Server.ServerEntity>("Проверяем сервер")
                {
                    GetData = stage => new CRUD.Core.Contract.CRUDGetRequest() { Id = InitObject.ServerId },
                    GetNextStage = result => ProjectCheck,
                    GetNextErrorStage = () =>
                    {
                        // Only EntityNotFound is translated into ServerNotFound with the requested
                        // Id in the message; for any other error code the handler returns null and
                        // leaves Error as the CRUD stage set it.
                        if (Error.Code == "EntityNotFound")
                        {
                            Error = SAL.Abstractions.SALError.Create(HubCommonContoursAddErrors.ServerNotFound,
                                $"Сервера #{InitObject.ServerId} нет");
                            return Failed;
                        }

                        return null;
                    }
                };
        }

        /// <summary>
        /// Проект, в котором создаётся контур
        /// </summary>
        public CRUDGet<CRUD.Models.Project.ProjectEntity>
            ProjectCheck()
        {
            // Mirrors ServerCheck for the project: an existence check by ProjectId, then
            // ServerProjectGet.
            return new
                CRUDGet<CRUD.Models.Project.ProjectEntity>("Проверяем проект")
                {
                    GetData = stage => new CRUD.Core.Contract.CRUDGetRequest() { Id = InitObject.ProjectId },
                    GetNextStage = result => ServerProjectGet,
                    GetNextErrorStage = () =>
                    {
                        // EntityNotFound becomes ProjectNotFound; other errors return null with
                        // Error untouched, as in ServerCheck.
                        if (Error.Code == "EntityNotFound")
                        {
                            Error = SAL.Abstractions.SALError.Create(HubCommonContoursAddErrors.ProjectNotFound,
                                $"Проекта #{InitObject.ProjectId} нет");
                            return Failed;
                        }

                        return null;
                    }
                };
        }

        /// <summary>
        /// Сверяемся — проект развёрнут на этом сервере?
        /// </summary>
        public CRUDQuerySingle<CRUD.Models.ServerProject.ServerProjectEntity>
            ServerProjectGet()
        {
            // Looks for a server-project link row matching both Ids, confirming the project was
            // deployed on this server; the stage below treats a null Model as no such link.
            return new
                CRUDQuerySingle<CRUD.Models.ServerProject.ServerProjectEntity>("Получаем связь сервер-проект")
                {
                    GetData = stage => new CRUD.Core.Contract.CRUDQuerySingleRequest()
                    {
                        Filter = (SAL.Schema.Filters.FilterNode)ELTATIX.Script.Helpers.QB.Filter("And",
                            ELTATIX.Script.Helpers.QB.Condition("long", "ServerId", "Equal", InitObject.ServerId),
                            ELTATIX.Script.Helpers.QB.Condition("long", "ProjectId", "Equal", InitObject.ProjectId)),
                        Default = true
                    },
                    GetNextStage = result =>
                    {
                        // Example: server 5 and project 7 both exist, but no link row has ServerId
                        // 5 and ProjectId 7, so the process fails with ServerProjectMissing before
                        // any contour lookup.
                        if (result.Model == null)
                        {
                            Error = SAL.Abstractions.SALError.Create(HubCommonContoursAddErrors.ServerProjectMissing,
                                "Проект не развёрнут на сервере — сначала Hub.Servers.Projects.Add");
                            return Failed;
                        }

                        return ContourGetByName;
                    }
                };
        }

        /// <summary>
        /// Контура с таким именем у пары быть не должно
        /// </summary>
        public CRUDQuerySingle<CRUD.Models.Contour.ContourEntity>
            ContourGetByName()
        {
            // Name uniqueness is scoped to the server-project pair: the filter combines ServerId,
            // ProjectId and Name, so the same Name under a different server or project is not
            // found and is allowed.
            return new
                CRUDQuerySingle<CRUD.Models.Contour.ContourEntity>("Получаем контур по имени")
                {
                    GetData = stage => new CRUD.Core.Contract.CRUDQuerySingleRequest()
                    {
                        Filter = (SAL.Schema.Filters.FilterNode)ELTATIX.Script.Helpers.QB.Filter("And",
                            ELTATIX.Script.Helpers.QB.Condition("long", "ServerId", "Equal", InitObject.ServerId),
                            ELTATIX.Script.Helpers.QB.Condition("long", "ProjectId", "Equal", InitObject.ProjectId),
                            ELTATIX.Script.Helpers.QB.Condition("string", "Name", "Equal", InitObject.Name)),
                        Default = true
                    },
                    GetNextStage = result =>
                    {
                        // Any matching record, whatever its Status, blocks creation with
                        // ContourAlreadyExists.
                        if (result.Model != null)
                        {
                            Error = SAL.Abstractions.SALError.Create(HubCommonContoursAddErrors.ContourAlreadyExists,
                                $"Контур «{InitObject.Name}» уже существует у пары сервер-проект");
                            return Failed;
                        }

                        return ContourAdd;
                    }
                };
        }

        /// <summary>
        /// Добавляем запись контура в статусе creating
        /// </summary>
        public CRUDAdd<CRUD.Models.Contour.ContourEntity>
            ContourAdd()
        {
            // Inserts the contour with Status creating; Mode, Branch and AppVersion are stored as
            // received, so a standard contour still carries a Branch or AppVersion if one was
            // supplied.
            return new
                CRUDAdd<CRUD.Models.Contour.ContourEntity>("Добавляем контур")
                {
                    GetData = stage => new CRUD.Models.Contour.ContourEntity()
                    {
                        ServerId = InitObject.ServerId,
                        ProjectId = InitObject.ProjectId,
                        Name = InitObject.Name,
                        Domain = InitObject.Domain,
                        Mode = InitObject.Mode,
                        Branch = InitObject.Branch,
                        AppVersion = InitObject.AppVersion,
                        Status = "creating"
                    },
                    GetNextStage = result =>
                    {
                        // Stores the Id assigned to the inserted record so Success can return it.
                        Context.ContourId = result.Model.Id;

                        return Success;
                    }
                };
        }
    }
}
