/*
 * Builds a summary list of servers as a chain of stages: Start leads to three get-all requests in
 * turn, for servers, then server-project links, then contours, and each request stores its models
 * in the shared Context before naming the next stage. PrepareData then turns each server into a
 * JSON object carrying counts of the links and contours that point at it, and Success returns that
 * array. The order is needed because PrepareData reads all three Context arrays, so it must run
 * only after every fetch has filled them.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using CRUD.Models.Server;
using CRUD.Models.ServerProject;
using CRUD.Models.Contour;
using System.Linq;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Carries no fields because each fetch sends a new CRUDGetAllRequest with nothing set.
    /// </summary>
    public class HubServersGetAllInitObject { }

    /// <summary>
    /// Filled one property per stage, so a property is read only after the stage that sets it has
    /// run.
    /// </summary>
    public class HubServersGetAllContext
    {
        public ServerEntity[] Servers { get; set; }
        public ServerProjectEntity[] Links { get; set; }
        public ContourEntity[] Contours { get; set; }
        public JArray View { get; set; }
    }

    public class HubServersGetAllProcessResult
    {
        public JArray Servers { get; set; }
    }

    [Process("Hub.Servers.GetAll")]
    public class HubServersGetAll : BaseTypedProcess<HubServersGetAllInitObject, HubServersGetAllContext, HubServersGetAllProcessResult>, IProcessScript
    {
        public HubServersGetAll(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            StartDefinition s = new StartDefinition("Start");
            s.GetNextStage = () => ServersGetAll;
            return s;
        }

        public EndDefinition Failed()
        {
            EndDefinition s = new EndDefinition("Failed");
            // Hands the process's current Error to FailedResult as the end data.
            s.GetData = stage => FailedResult(Error);
            return s;
        }

        public EndDefinition Success()
        {
            EndDefinition s = new EndDefinition("Success");
            // Returns the View array built in PrepareData, so Success must follow that stage.
            s.GetData = stage => SuccessResult(new HubServersGetAllProcessResult
            {
                Servers = Context.View,
            });
            return s;
        }

        public CRUDGetAll<ServerEntity> ServersGetAll()
        {
            CRUDGetAll<ServerEntity> s = new CRUDGetAll<ServerEntity>("Получаем серверы");
            s.GetData = stage => new CRUDGetAllRequest();
            s.GetNextStage = result =>
            {
                // Keeps the fetched servers for PrepareData, which builds one output entry for
                // each of them.
                Context.Servers = result.Models;
                return () => ServerProjectsGetAll;
            };
            return s;
        }

        public CRUDGetAll<ServerProjectEntity> ServerProjectsGetAll()
        {
            CRUDGetAll<ServerProjectEntity> s = new CRUDGetAll<ServerProjectEntity>("Получаем связи проектов");
            s.GetData = stage => new CRUDGetAllRequest();
            s.GetNextStage = result =>
            {
                Context.Links = result.Models;
                return () => ContoursGetAll;
            };
            return s;
        }

        public CRUDGetAll<ContourEntity> ContoursGetAll()
        {
            CRUDGetAll<ContourEntity> s = new CRUDGetAll<ContourEntity>("Получаем контуры");
            s.GetData = stage => new CRUDGetAllRequest();
            s.GetNextStage = result =>
            {
                Context.Contours = result.Models;
                return () => PrepareData;
            };
            return s;
        }

        public TransformDefinition PrepareData()
        {
            TransformDefinition s = new TransformDefinition("Подготовка данных");
            s.GetNextStage = () =>
            {
                // Counts are found by scanning every link and every contour once for each server;
                // for example, a server with Id 5 and two links whose ServerId is 5 but no
                // matching contours gets Projects 2 and Contours 0.
                Context.View = new JArray(Context.Servers.Select(s => new JObject() {
                    ["Id"] = s.Id,
                    ["Name"] = s.Name,
                    ["Address"] = s.Address,
                    ["Description"] = s.Description,
                    ["Projects"] = Context.Links.Count(l => l.ServerId == s.Id),
                    ["Contours"] = Context.Contours.Count(c => c.ServerId == s.Id),
                }));
                return () => Success;
            };
            return s;
        }
    }
}
