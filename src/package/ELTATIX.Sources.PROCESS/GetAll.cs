/*
 * Queries adapter images with one CRUD request sorted by Name in ascending order, and returns them
 * as the platform-layer process Hub.Adapters.Images.GetAll. The input type has no fields, so
 * callers cannot narrow the query. Control goes from Start to ImagesGetAll, then to Success. The
 * query stage writes Context.Images, and Success copies it into the result.
 */
using CRUD.Core.Contract;
using CRUD.Models;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using Newtonsoft;
using Newtonsoft.Json.Linq;
using ProcessHandler.Core;
using CRUD.Models.AdapterImage;

namespace ELTATIX.Sources.PROCESS
{
  /// <summary>
  /// This type has no properties, so the query below takes nothing from the caller.
  /// </summary>
  public class HubAdaptersImagesGetAllInitObject
  {
    public HubAdaptersImagesGetAllInitObject()
    {
    }
  }

  /// <summary>
  /// Images stays unset until the next-stage handler of ImagesGetAll fills it from the query
  /// result.
  /// </summary>
  public class HubAdaptersImagesGetAllContext
  {
    public AdapterImageEntity[] Images { get; set; }

    public HubAdaptersImagesGetAllContext()
    {
    }
  }

  public class HubAdaptersImagesGetAllProcessResult
  {
    public AdapterImageEntity[] Images { get; set; }

    public HubAdaptersImagesGetAllProcessResult()
    {
    }
  }

  [Process("Hub.Adapters.Images.GetAll")]
  public class HubAdaptersImagesGetAll : BaseTypedProcess<HubAdaptersImagesGetAllInitObject, HubAdaptersImagesGetAllContext, HubAdaptersImagesGetAllProcessResult>, IProcessScript
  {
    public HubAdaptersImagesGetAll(JToken initObject, JObject session) : base(initObject, session)
    {
    }

    public override string Layer => "platform";

    public StartDefinition Start()
    {
      StartDefinition def = new StartDefinition("Start");
      def.GetNextStage = () => ImagesGetAll;
      return def;
    }

    public EndDefinition Failed()
    {
      EndDefinition def = new EndDefinition("Failed");
      def.GetData = (stage) =>
      {
        return FailedResult(Error);
      };
      return def;
    }

    public EndDefinition Success()
    {
      EndDefinition def = new EndDefinition("Success");
      def.GetData = (stage) =>
      {
        return SuccessResult(new HubAdaptersImagesGetAllProcessResult
        {
          Images = Context.Images
        });
      };
      return def;
    }

    public CRUDQuery<AdapterImageEntity> ImagesGetAll()
    {
      CRUDQuery<AdapterImageEntity> def = new CRUDQuery<AdapterImageEntity>("Получаем образы");
      def.GetData = (stage) =>
      {
        // Only ordering is set, by Name and ascending because Desc is false; the request gives no
        // filter.
        return new CRUDQueryRequest
        {
          OrderBy = new OrderBy
          {
            Name = "Name",
            Desc = false
          }
        };
      };
      def.GetNextStage = (result) =>
      {
        // The models go into the context first because Success reads them from there, not from the
        // query result.
        Context.Images = result.Models;
        return Success;
      };

      return def;
    }
  }
}
