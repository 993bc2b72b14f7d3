/*
 * Platform-layer process that hands its input to the subprocess typed by
 * HubCommonContoursCreateInitObject and returns OperationId, AdminPasswordBlob and LogName from
 * it. Start leads straight to CommonCall. On success the three values go into the context and
 * Success reads them from there; on error the call moves to Failed.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Process;

namespace ELTATIX.Sources.PROCESS
{
    // Рождение контура: вход — тот же, что у Hub.Common.Contours.Create.
    public class HubServersProjectsContoursCreateInitObject
    {
        /// <summary>
        /// Each of these six properties is copied by name into the subprocess input in CommonCall;
        /// a property added here has no effect until it is copied there too.
        /// </summary>
        public long ContourId { get; set; }
        public string AdminPubKey { get; set; }
        public string InheritCertsFrom { get; set; }
        public bool WithHub { get; set; }
        public string InheritEnvFrom { get; set; }
        public string[] Modules { get; set; }
    }

    // Platform-слой: обертка CommonCall.
    [ProcessAttribute("Hub.Servers.Projects.Contours.Create")]
    public class HubServersProjectsContoursCreate: BaseTypedProcess<HubServersProjectsContoursCreateInitObject, HubServersProjectsContoursCreateContext, HubServersProjectsContoursCreateProcessResult>, IProcessScript {
        
        public override string Layer => "platform";
        
        public HubServersProjectsContoursCreate(JToken initObject, JObject session) : base(initObject, session) { }

        public StartDefinition Start() => new StartDefinition("Start")
        {
            GetNextStage = () => CommonCall
            
        };

        /// <summary>
        /// Target of GetNextErrorStage; reports Error as a failed result.
        /// </summary>
        public EndDefinition Failed() => new EndDefinition("Failed")
        {
            GetData = stage => FailedResult(Error)
        };

        public EndDefinition Success() => new EndDefinition("Success")
        {
            GetData = stage => SuccessResult(new HubServersProjectsContoursCreateProcessResult
            {
                OperationId = Context.OperationId,
                AdminPasswordBlob = Context.AdminPasswordBlob,
                LogName = Context.LogName
            })
        };

        /// <summary>
        /// Maps the input field by field, with nothing transformed or defaulted on the way.
        /// </summary>
        public SubDefinition<HubCommonContoursCreateInitObject, HubCommonContoursCreateProcessResult> CommonCall() => new SubDefinition<HubCommonContoursCreateInitObject, HubCommonContoursCreateProcessResult>("Рождаем контур")
        {
            GetData = stage => new HubCommonContoursCreateInitObject
            {
                ContourId = InitObject.ContourId,
                AdminPubKey = InitObject.AdminPubKey,
                InheritCertsFrom = InitObject.InheritCertsFrom,
                WithHub = InitObject.WithHub,
                InheritEnvFrom = InitObject.InheritEnvFrom,
                Modules = InitObject.Modules
            },
            GetNextStage = result =>
            {
                // Success reads these context values, so without this copy it would report default
                // values.
                Context.OperationId = result.OperationId;
                Context.AdminPasswordBlob = result.AdminPasswordBlob;
                Context.LogName = result.LogName;
                return Success;
            },
            GetNextErrorStage = () => Failed
        };
    }
}
