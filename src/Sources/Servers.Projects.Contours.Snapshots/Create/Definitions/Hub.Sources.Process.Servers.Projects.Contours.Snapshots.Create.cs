/*
 * Creates a contour snapshot by handing the work to a nested snapshot-create process and passing
 * its answer back. Start goes straight to CommonCall. CommonCall copies the contour id, database
 * list and kind from the init object into the nested call. On success it stores the nested
 * result's four fields in Context and moves to Success, which builds the process result from
 * Context. Any error in the nested call leads to Failed, which returns the current Error.
 */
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
    [Process("Hub.Servers.Projects.Contours.Snapshots.Create")]
	public class HubServersProjectsContoursSnapshotsCreate : BaseTypedProcess<HubServersProjectsContoursSnapshotsCreateInitObject, HubServersProjectsContoursSnapshotsCreateContext, HubServersProjectsContoursSnapshotsCreateProcessResult>
#line hidden
,IProcessScript
	{
	    public HubServersProjectsContoursSnapshotsCreate(JToken initObject, JObject session) : base(initObject, session)
		{
		}
	/// <summary>
	/// Declares the layer this process belongs to; it is the same value as in the delete process.
	/// </summary>
	public override string Layer => "platform";
	    
        public StartDefinition Start() // Стадия подготовки
        {
            var stage = new StartDefinition("Start")
            {
                GetNextStage = () => CommonCall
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
            // Every field is read from Context rather than from the nested result, so this stage
            // relies on CommonCall having filled them first.
            var stage = new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubServersProjectsContoursSnapshotsCreateProcessResult
				{
					SnapshotId = Context.SnapshotId,
					SnapshotName = Context.SnapshotName,
					SizeBytes = Context.SizeBytes,
					OperationId = Context.OperationId
				})
            };
            return stage;
		}
        
		public SubDefinition<HubCommonContoursSnapshotsCreateInitObject,HubCommonContoursSnapshotsCreateProcessResult> CommonCall() // Вызов метода
		{
    		var stage = new SubDefinition<HubCommonContoursSnapshotsCreateInitObject, HubCommonContoursSnapshotsCreateProcessResult>("Снимаем снапшот")
    		{                
				GetData = stage =>
				{					
					var data = new HubCommonContoursSnapshotsCreateInitObject
					{
						ContourId = InitObject.ContourId,
						Databases = InitObject.Databases,
						Kind = InitObject.Kind,
					};
					return data;
				},                
				GetNextStage = result =>
				{					
					// Copies the four result fields into Context because Success can only see
					// Context and the init object, not this callback's result.
					Context.SnapshotId = result.SnapshotId;
                    Context.SnapshotName = result.SnapshotName;
                    Context.SizeBytes = result.SizeBytes;
                    Context.OperationId = result.OperationId;
					return Success;
				}
            };
            // Set after the initializer; every error from the nested call ends at Failed with its
            // Error unchanged.
            stage.GetNextErrorStage = () => Failed;
            
			return stage;
		}
    }
}
