/*
 * Looks up a process artifact in project WFM, category PROCESS, by the requested process name, and
 * returns that artifact's Layer and Origin. Control runs Start, then ArtifactGet, then either
 * Success or Failed. ArtifactGet stores the found entity in Context.Artifact for Success to read.
 * On no match it sets Error, which Failed hands to FailedResult. The explicit IProcessScript
 * members forward each call to the base method of the same name.
 */
using ELTATIX.Script.Helpers;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using Newtonsoft.Json.Linq;
using CRUD_Models_Artifact_ArtifactEntity = CRUD.Models.Artifact.ArtifactEntity;
using System.ComponentModel;
using SAL.Abstractions;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// InitObject процесса WFM.Process.GetLayer
    /// </summary>
    public class SystemCommonWFMProcessGetLayerInitObject
    {
        /// <summary>
        /// Имя запрашиваемого процесса
        /// </summary>
        public string ProcessName { get; set; }
    }

    /// <summary>
    /// Контекст процесса WFM.Process.GetLayer
    /// </summary>
    public class SystemCommonWFMProcessGetLayerContext
    {
        /// <summary>
        /// Найденный артефакт процесса
        /// </summary>
        public CRUD_Models_Artifact_ArtifactEntity Artifact { get; set; }
    }

    /// <summary>
    /// Результат процесса WFM.Process.GetLayer
    /// </summary>
    public class SystemCommonWFMProcessGetLayerProcessResult
    {
        /// <summary>
        /// Уровень слоя
        /// </summary>
        public string Layer { get; set; }

        /// <summary>
        /// Источник артефакта
        /// </summary>
        public string Origin { get; set; }
    }

    /// <summary>
    /// Класс кодов ошибок процесса WFM.Process.GetLayer
    /// </summary>
    public class SystemCommonWFMProcessGetLayerErrors
    {
        /// <summary>
        /// Процесса нет среди артефактов WFM/PROCESS
        /// </summary>
        [Description("Процесса нет среди артефактов WFM/PROCESS")]
        public const string ProcessNotFound = nameof(ProcessNotFound);
    }

    /// <summary>
    /// Процесс WFM.Process.GetLayer — возвращает уровень слоя (Layer) артефакта процесса WFM
    /// </summary>
    [Process("System.Common.WFM.Process.GetLayer")]
    public class SystemCommonWFMProcessGetLayer : BaseTypedProcess<SystemCommonWFMProcessGetLayerInitObject, SystemCommonWFMProcessGetLayerContext, SystemCommonWFMProcessGetLayerProcessResult>, IProcessScript
    {
        public SystemCommonWFMProcessGetLayer(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        /// <summary>
        /// This is the layer of this process itself, "system". It is separate from the Layer value
        /// reported for the artifact that is found.
        /// </summary>
        public override string Layer => "system";

        /// <summary>
        /// StartDefinition
        /// </summary>
        public StartDefinition Start()
        {
            var stage_Start = new StartDefinition("Start");

            // Start has no branching and always moves straight to the artifact lookup.
            stage_Start.GetNextStage = () => ArtifactGet;

            return stage_Start;
        }

        /// <summary>
        /// EndDefinition
        /// </summary>
        public EndDefinition Failed()
        {
            var stage_Failed = new EndDefinition("Failed");

            // The lambda reads Error only when the stage runs, so it picks up the error that
            // ArtifactGet assigned just before routing here.
            stage_Failed.GetData = stage => FailedResult(Error);

            return stage_Failed;
        }

        /// <summary>
        /// EndDefinition
        /// </summary>
        public EndDefinition Success()
        {
            var stage_Success = new EndDefinition("Success");

            // This stage is reached only after ArtifactGet found a non-null model.
            // Context.Artifact is therefore set when these two properties are read.
            stage_Success.GetData = stage => SuccessResult(new SystemCommonWFMProcessGetLayerProcessResult()
            {
                Layer = Context.Artifact.Layer,
                Origin = Context.Artifact.Origin
            });

            return stage_Success;
        }

        /// <summary>
        /// Получаем строку процесса
        /// </summary>
        public CRUDQueryFirst<CRUD_Models_Artifact_ArtifactEntity> ArtifactGet()
        {
            var stage_ArtifactGet = new CRUDQueryFirst<CRUD_Models_Artifact_ArtifactEntity>("Получаем строку процесса");

            // The type_name condition compares against ProcessName with every dot removed, so
            // "System.Common.WFM.Process.GetLayer" matches "SystemCommonWFMProcessGetLayer". If
            // ProcessName is null, the Replace call throws before any query is built.
            stage_ArtifactGet.GetData = stage => new CRUD.Core.Contract.CRUDQueryFirstRequest()
            {
                // фильтр по Project и Category с default = true
                Filter = QB.Filter("And",
                    QB.Condition("string", "Project", "Equal", "WFM"),
                    QB.Condition("string", "Category", "Equal", "PROCESS"),
                    QB.Condition("string", "type_name", "Equal", InitObject.ProcessName.Replace(".", ""))
                ),
                // `Default = true` по `Origin` - приоритет `Origin.Platform >> Origin.Product >> Origin.Client`
                OrderBy = new SAL.Schema.Filters.OrderBy(){ Name = "Origin", Desc = false },
                Default = true
            };

            stage_ArtifactGet.GetNextStage = result =>
            {
                // A null Model means no artifact matched all three conditions, which sends the
                // process to Failed.
                if (result.Model == null)
                {
                    // The message quotes the name as it was passed in, dots included, rather than
                    // the stripped form used in the filter.
                    Error = SALError.Create(SystemCommonWFMProcessGetLayerErrors.ProcessNotFound, $"Процесс '{InitObject.ProcessName}' не найден среди артефактов WFM/PROCESS");
                    return Failed;
                }

                // The entity must be stored in the context here, because the Success stage builds
                // its result from it.
                Context.Artifact = result.Model;

                return Success;
            };

            return stage_ArtifactGet;
        }

        /// <summary>
        /// These explicit implementations expose the base class's context, session, result and
        /// clearing methods through IProcessScript without adding any logic of their own.
        /// </summary>
        JObject IProcessScript.GetContext()
        {
            return GetContext();
        }

        JObject IProcessScript.GetSession()
        {
            return GetSession();
        }

        void IProcessScript.Clear()
        {
            Clear();
        }

        void IProcessScript.SetResult(StageResult result)
        {
            SetResult(result);
        }

        void IProcessScript.SetContext(JObject context)
        {
            SetContext(context);
        }

        void IProcessScript.SetSession(JObject session)
        {
            SetSession(session);
        }
    }
}
