/*
 * Turns on a module for a contour by passing the contour id, module and version to the common
 * module-enable process, run as a single sub-stage. Start leads straight to CommonCall. When the
 * sub-stage succeeds, its operation id, log name and version are copied into Context and the flow
 * moves to Success, which builds the result from Context alone. When it fails, the flow moves to
 * Failed, which wraps the base Error. Context is the only link between the sub-stage callback and
 * Success, so Success relies on CommonCall having filled it.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.Contour;
using CRUD.Models.ServerOperation;
using SAL.Schema;


namespace ELTATIX.Sources.PROCESS
{
    [ProcessAttribute("Hub.Servers.Projects.Contours.Modules.Enable")]
    public class HubServersProjectsContoursModulesEnable : BaseTypedProcess<HubServersProjectsContoursModulesEnableInitObject, HubServersProjectsContoursModulesEnableContext, HubServersProjectsContoursModulesEnableProcessResult>, IProcessScript
    {
        public HubServersProjectsContoursModulesEnable(JToken initObject, JObject session) : base(initObject, session) {}

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            StartDefinition startStage = new StartDefinition("Start")
            {
                GetNextStage = () => { return CommonCall; },
            };
            return startStage;
        }

        public EndDefinition Failed()
        {
            EndDefinition rejectedStage = new EndDefinition("Failed")
            {
                GetData = (stage) => { return FailedResult(Error); },
            };
            return rejectedStage;
        }

        public EndDefinition Success()
        {
            EndDefinition successStage = new EndDefinition("Success")
            {
                GetData = (stage) =>
                {
                    return SuccessResult(new HubServersProjectsContoursModulesEnableProcessResult()
                    {
                        OperationId = Context.OperationId,
                        LogName = Context.LogName,
                        Version = Context.Version,
                    });
                },
            };
            return successStage;
        }

        public SubDefinition<HubCommonContoursModulesEnableInitObject, HubCommonContoursModulesEnableProcessResult> CommonCall()
        {
            var subStage = new SubDefinition<HubCommonContoursModulesEnableInitObject, HubCommonContoursModulesEnableProcessResult>("Включаем модуль")
            {
                GetData = (stage) =>
                {
                    // All three caller inputs are passed on unchanged; this process does no
                    // checking of its own.
                    HubCommonContoursModulesEnableInitObject query = new HubCommonContoursModulesEnableInitObject()
                    {
                        ContourId = InitObject.ContourId,
                        Module = InitObject.Module,
                        Version = InitObject.Version,
                    };
                    return query;
                },
                GetNextStage = (HubCommonContoursModulesEnableProcessResult result) =>
                {
                    // Success reads only Context, so each of these copies is needed for its field
                    // to appear in the final result.
                    Context.OperationId = result.OperationId;
                    Context.LogName = result.LogName;
                    // The reported Version comes from the common process's result, not from
                    // InitObject, so it shows what that process returned.
                    Context.Version = result.Version;
                    return Success;
                },
            };
            // On error Context is never filled, and the flow ends in Failed.
            subStage.GetNextErrorStage = () => { return Failed; };
            return subStage;
        }
    }
}
