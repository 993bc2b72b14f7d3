/*
 * Looks up one layer by id and returns the branch and file list that the Dynamic.RepoSnapshot
 * command reports for that layer's repository. The stages run Start, LayerGet, SnapshotGet, then
 * Success, and each stage's GetNextStage returns the next stage method. The loaded layer is kept
 * in Context so the snapshot stage can read its Repo. The snapshot's Branch and Files are copied
 * into Context for Success to return. A missing layer becomes the LayerNotFound error and is
 * routed to Failed.
 */
using CRUD.Core.Contract;
using CRUD.Models.Layer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System.ComponentModel;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    public class HubLayersFilesQueryInitObject
    {
        /// <summary>
        /// Id of the layer whose repository is snapshotted. LayerGet sends it as the CRUD request
        /// id, and it also appears in the not-found message.
        /// </summary>
        public long LayerId { get; set; }
    }

    public class HubLayersFilesQueryContext
    {
        /// <summary>
        /// Set by LayerGet and read by SnapshotGet for the repository URL, so it is filled before
        /// the command stage builds its request data.
        /// </summary>
        public LayerEntity Layer { get; set; }
        public string Branch { get; set; }
        /// <summary>
        /// Copied as-is from the snapshot result's Files value, then returned unchanged in the
        /// process result.
        /// </summary>
        public JArray Files { get; set; }
    }

    public class HubLayersFilesQueryProcessResult
    {
        public string Branch { get; set; }
        public JArray Files { get; set; }
    }

    public class HubLayersFilesQueryErrors
    {
        [Description("Слоя нет — удалён или ссылка устарела")]
        public const string LayerNotFound = "LayerNotFound";
    }

    /// <summary>
    /// Дерево файлов слоя:
    /// читает Repo слоя, запрашивает снапшот ветки
    /// (Dynamic.RepoSnapshot) и возвращает Branch + Files.
    /// </summary>
    [Process("Hub.Layers.Files.Query")]
    public class HubLayersFilesQuery : BaseTypedProcess<HubLayersFilesQueryInitObject, HubLayersFilesQueryContext, HubLayersFilesQueryProcessResult>, IProcessScript
    {
        public HubLayersFilesQuery(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer
        {
            get => "platform";
        }

        public StartDefinition Start() =>
            new StartDefinition("Start")
            {
                GetNextStage = () => LayerGet
            };

        public EndDefinition Failed() =>
            new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };

        public EndDefinition Success() =>
            new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubLayersFilesQueryProcessResult { Branch = Context.Branch, Files = Context.Files })
            };

        /// <summary>
        /// Получение слоя — читаем Repo URL для запроса снапшота.
        /// </summary>
        public CRUDGet<LayerEntity> LayerGet() =>
            new CRUDGet<LayerEntity>("Получаем слой")
            {
                GetData = stage => new CRUDGetRequest
                {
                    Id = InitObject.LayerId
                },
                GetNextStage = result =>
                {
                    Context.Layer = result.Model;
                    return SnapshotGet;
                },
                GetNextErrorStage = () =>
                {
                    // Only the CRUD EntityNotFound code is remapped to this process's own
                    // LayerNotFound code, with the layer id in the message. Every other error
                    // returns null instead of a next stage.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create(HubLayersFilesQueryErrors.LayerNotFound, $"Слоя #{InitObject.LayerId} нет");
                        return Failed;
                    }
                    return null;
                }
            };

        /// <summary>
        /// Снапшот ветки репозитория слоя через Dynamic.RepoSnapshot;
        /// возвращает Branch + Files.
        /// </summary>
        public CommandDefinition SnapshotGet() =>
            new CommandDefinition("Снапшот репозитория слоя", "Dynamic.RepoSnapshot")
            {
                GetData = stage => new
                {
                    Url = Context.Layer.Repo
                },
                GetNextStage = () =>
                {
                    // The explicit Newtonsoft casts yield null when the Branch or Files key is
                    // absent, so the result then carries nulls. A Files value that is present but
                    // not an array makes the JArray cast throw.
                    Context.Branch = (string)Result["Branch"];
                    Context.Files = (JArray)Result["Files"];
                    return Success;
                }
            };
    }
}
