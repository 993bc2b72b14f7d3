/*
 * Deletes one file by handing the work to a sub-process. Start goes straight to CommonCall, which
 * passes the caller's FileId on, keeps the returned file record in Context and moves to Success,
 * which returns that record. If the sub-process reports an error, the flow goes to Failed, which
 * returns the process Error instead of a file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using static ELTATIX.Script.Helpers.QB;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS;


/// <summary>
/// Удалить файл из таблицы
/// </summary>
[Process("System.Files.Delete")]
public class SystemFilesDelete : BaseTypedProcess<SystemFilesDeleteInitObject, SystemFilesDeleteContext, SystemFilesDeleteProcessResult>, IProcessScript
{
    public SystemFilesDelete(JToken initObject, JObject session)
        : base(initObject, session)
    { }
    
    public override string Layer => "system";

    public StartDefinition Start() =>
        new StartDefinition("Start")
        {
            GetNextStage = () => CommonCall
        };

    public EndDefinition Failed() =>
        new EndDefinition("Failed")
        {
            GetData = stage => FailedResult(Error)
        };

     public EndDefinition Success() =>
        new EndDefinition("Success")
        {
            GetData = stage => SuccessResult(new SystemFilesDeleteProcessResult
                {
                    File = Context.File
                }) 
        }; 
        
    public SubDefinition<SystemCommonFilesDeleteInitObject, SystemCommonFilesDeleteProcessResult> CommonCall() =>
        new ("Удаляем файл")
        {
            GetData = stage => new SystemCommonFilesDeleteInitObject
            {
                FileId = InitObject.FileId
            },
            GetNextStage = (result) => 
            {
                // Store the record here because Success builds its result from Context.File, not
                // from the sub-process result.
                Context.File = result.File;

                return () => Success();
            },            
            GetNextErrorStage = () => () => Failed(),
        };      
}
