/*
 * Runs the platform-layer process Hub.Adapters.Images.Build by passing its input to a sub-process
 * and returning that sub-process's build. Control goes from Start to CommonCall, then to Success
 * on a result or to Failed on an error. CommonCall writes Context.Build, and Success reads it
 * later, so that order must hold.
 */
using System;
using System.Net.Http;
using CRUD.Core.Contract;
using CRUD.Models;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using Newtonsoft;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using Newtonsoft.Json.Linq;
using ProcessHandler.Core;
using File = System.IO.File;
using CRUD.Models.AdapterImage;

namespace ELTATIX.Sources.PROCESS
{
  [Process("Hub.Adapters.Images.Build")]
  public class HubAdaptersImagesBuild : BaseTypedProcess<HubAdaptersImagesBuildInitObject, HubAdaptersImagesBuildContext, HubAdaptersImagesBuildProcessResult>, IProcessScript
  {
    public HubAdaptersImagesBuild(JToken initObject, JObject session) : base(initObject, session)
    {
    }

    public override string Layer => "platform";

    public StartDefinition Start()
    {
      StartDefinition def = new StartDefinition("Start");
      // Start does no work of its own and only names CommonCall as the first real stage.
      def.GetNextStage = () => CommonCall;
      return def;
    }

    public EndDefinition Failed()
    {
      EndDefinition def = new EndDefinition("Failed");
      def.GetData = (stage) =>
      {
        // Passes the Error held by the base process into the failed result unchanged.
        return FailedResult(Error);
      };
      return def;
    }

    public EndDefinition Success()
    {
      EndDefinition def = new EndDefinition("Success");
      def.GetData = (stage) =>
      {
        return SuccessResult(new HubAdaptersImagesBuildProcessResult
        {
          Build = Context.Build
        });
      };
      return def;
    }

    public SubDefinition<HubCommonAdaptersImagesBuildInitObject, HubCommonAdaptersImagesBuildProcessResult> CommonCall()
    {
      SubDefinition<
        HubCommonAdaptersImagesBuildInitObject, 
        HubCommonAdaptersImagesBuildProcessResult
      > def = new SubDefinition<
        HubCommonAdaptersImagesBuildInitObject, 
        HubCommonAdaptersImagesBuildProcessResult
      >("Собираем образ")
      {
        GetData = (stage) =>
        {
          // Image, IssueId, Branch and Version are copied unchanged from this process's input,
          // with no checks or defaults.
          return new HubCommonAdaptersImagesBuildInitObject
          {
            Image = InitObject.Image,
            IssueId = InitObject.IssueId,
            Branch = InitObject.Branch,
            Version = InitObject.Version
          };
        },
        GetNextStage = (result) =>
        {
          // This must be stored before Success runs, because Success builds its result from
          // Context.Build.
          Context.Build = result.Build;
          return Success;
        }
      };
      // An error from the sub-process sends control to Failed instead of Success.
      def.GetNextErrorStage = () => Failed;
      return def;
    }
  }
}
