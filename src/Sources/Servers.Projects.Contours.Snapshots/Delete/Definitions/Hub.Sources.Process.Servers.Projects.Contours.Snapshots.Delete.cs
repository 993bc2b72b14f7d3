/*
 * Deletes one contour snapshot, both its directory on the server and its registry record. The
 * stages run in a fixed chain: Start, SnapshotGet, ContourGet, ServerGet, ProjectGet, RemoveFiles,
 * SnapshotDelete, Success. Each Get stage stores its entity in Context. ContourGet, ServerGet and
 * ProjectGet build their ids from Context.Snapshot, so SnapshotGet must run before them.
 * RemoveFiles then uses the loaded names and server to run a shell script on that server's agent.
 * The registry record is deleted only when the chain reaches SnapshotDelete after that script
 * stage.
 */
using System.ComponentModel;
using System.Net.Sockets;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Core.Contract;
using CRUD.Models.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
	/// <summary>
	/// Carries only the registry id; the contour, server and project are found through the snapshot
	/// record itself.
	/// </summary>
	public class HubServersProjectsContoursSnapshotsDeleteInitObject
	{
        /// <summary>
        /// Снапшот, который удаляем — каталог на диске и запись реестра
        /// </summary>
		public long SnapshotId { get; set; }
    }
	/// <summary>
	/// Filled one property at a time by the Get stages, in chain order; every property stays null
	/// until its stage has run.
	/// </summary>
	public class HubServersProjectsContoursSnapshotsDeleteContext
	{
		public CRUD.Models.Snapshot.SnapshotEntity? Snapshot { get; set; }
		public CRUD.Models.Contour.ContourEntity? Contour { get; set; }
		public CRUD.Models.Server.ServerEntity? Server { get; set; }
		public CRUD.Models.Project.ProjectEntity? Project { get; set; }
    }
	public class HubServersProjectsContoursSnapshotsDeleteProcessResult
	{
        /// <summary>
        /// Echoes the requested id, which comes from InitObject rather than from the deleted
        /// record.
        /// </summary>
        public long SnapshotId { get; set; }
    }
	/// <summary>
	/// Holds the codes this process can report on its own; the description repeats the summary
	/// text.
	/// </summary>
	public class HubServersProjectsContoursSnapshotsDeleteErrors
	{
		/// <summary>
		/// Снапшота нет — удалён или ссылка устарела
		/// </summary>
		[Description("Снапшота нет — удалён или ссылка устарела")]
		public const string SnapshotNotFound = "SnapshotNotFound";
	}
    [Process("Hub.Servers.Projects.Contours.Snapshots.Delete")]
	public class HubServersProjectsContoursSnapshotsDelete : BaseTypedProcess<HubServersProjectsContoursSnapshotsDeleteInitObject, HubServersProjectsContoursSnapshotsDeleteContext, HubServersProjectsContoursSnapshotsDeleteProcessResult>
#line hidden
,IProcessScript
	{
	    public HubServersProjectsContoursSnapshotsDelete(JToken initObject, JObject session) : base(initObject, session)
		{
		}
	public override string Layer => "platform";
	    
        public StartDefinition Start() // Стадия подготовки
        {
            var stage = new StartDefinition("Start")
            {
                GetNextStage = () => SnapshotGet
            };
            return stage;
        }
        
		public EndDefinition Failed ()  // Стадия с ошибкой
		{
            var stage = new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };
            return stage;
		}
		public EndDefinition Success ()  // Стадия с успешным завершением
		{
            var stage = new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubServersProjectsContoursSnapshotsDeleteProcessResult
				{
					SnapshotId = InitObject.SnapshotId
				})
            };
            return stage;
		}
        
		public CRUDGet<CRUD.Models.Snapshot.SnapshotEntity> SnapshotGet() // Получение данных с использованием CRUD
		{
            var stage = new CRUDGet<CRUD.Models.Snapshot.SnapshotEntity>("Получаем снапшот")
            {
                GetData = stage =>
                    new CRUDGetRequest
                    {
                        Id = InitObject.SnapshotId
                    },
                GetNextStage = result =>
                {
                    Context.Snapshot = result.Model;
                    return ContourGet;
                }
            };
            stage.GetNextErrorStage = () =>
            {
                // Only a missing snapshot is renamed to this process's own code, with the id put
                // into the message.
                if (Error.Code == "EntityNotFound")
                {
                    Error = SALError.Create(
                        HubServersProjectsContoursSnapshotsDeleteErrors.SnapshotNotFound,
                        $"Снапшота #{InitObject.SnapshotId} нет");
                    return Failed;
                }
                // Any other error code returns null here instead of Failed, so Error keeps its
                // original value.
                return null;
            };

            return stage;
		}
		public CRUDGet<CRUD.Models.Contour.ContourEntity> ContourGet() // Получение данных с использованием CRUD
		{
            var stage = new CRUDGet<CRUD.Models.Contour.ContourEntity>("Получаем контур")
            {
                GetData = stage =>
                    new CRUDGetRequest
                    {
                        Id = Context.Snapshot.ContourId
                    },
                GetNextStage = result =>
                {
                    Context.Contour = result.Model;
                    return ServerGet;
                }
            };
            
			return stage;
		}
		public CRUDGet<CRUD.Models.Server.ServerEntity> ServerGet() // Получение данных с использованием CRUD
		{
            var stage = new CRUDGet<CRUD.Models.Server.ServerEntity>("Получаем сервер")
            {
                GetData = stage =>
                    new CRUDGetRequest
                    {
                        Id = Context.Snapshot.ServerId
                    },
                GetNextStage = result =>
                {
                    Context.Server = result.Model;
                    return ProjectGet;
                }
            };
            
			return stage;
		}
		public CRUDGet<CRUD.Models.Project.ProjectEntity> ProjectGet() // Получение данных с использованием CRUD
		{
            var stage = new CRUDGet<CRUD.Models.Project.ProjectEntity>("Получаем проект")
            {
                GetData = stage =>
                    new CRUDGetRequest
                    {
                        Id = Context.Snapshot.ProjectId
                    },
                GetNextStage = result =>
                {
                    Context.Project = result.Model;
                    return RemoveFiles;
                }
            };
            
			return stage;
		}
		public ScriptDefinition RemoveFiles() // Выполнение скрипта
		{
            var stage = new ScriptDefinition("Удаляем файлы снапшота")
            {
                Script =
@". /deploy/scripts/lib.sh
resolve_contour ""$1"" ""$2""
ID=""$3""
# Имя каталога — из реестра (валидировано процессом), но страховка от выхода
# из каталога снапшотов обязательна: удаление необратимо
case ""$ID"" in
    """"|*/*|..*) echo ""недопустимое имя снапшота: '$ID'"" >&2; exit 1 ;;
esac
DEST=""$DIR/snapshots/$ID""
if [ -d ""$DEST"" ]; then
    rm -rf ""$DEST""
    say ""каталог $DEST удалён""
else
    say ""каталога $DEST уже нет — удаляем только запись""
fi"                ,
                GetData = stage =>
                {
                    // The handler is set inside GetData because the target agent is only known at
                    // run time, from the server loaded by ServerGet.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = Context.Server.Name;
                    // The tuple passes the three positional arguments in $1 to $3 order, then a
                    // command name built from the project and contour names, then the stage name.
                    return (
                        new[] { Context.Project.Name, Context.Contour.Name, Context.Snapshot.Name }, 
                            $"snapshot_{Context.Project.Name}-{Context.Contour.Name}_delete", 
                            nameof(RemoveFiles), 
                            "00:02:00");
                },
                GetNextStage = () => SnapshotDelete
            };
            
			return stage;
		}
		public CRUDDelete<CRUD.Models.Snapshot.SnapshotEntity> SnapshotDelete() // Удаление данных с использованием CRUD
		{
            // Deletes the record by the id from InitObject, the same id SnapshotGet loaded.
            var stage = new CRUDDelete<CRUD.Models.Snapshot.SnapshotEntity>("Удаляем запись реестра")
            {
                GetData = stage =>
                    new CRUDDeleteRequest
                    {
                        Id = InitObject.SnapshotId
                    },
                GetNextStage = result => Success
            };
            
			return stage;
		}
    }
}
