/*
 * Deletes a file binding by id in three stages that share the found entity through Context.
 * FileRead loads the record for InitObject.FileId. If it exists, FileRead stores it in
 * Context.File and moves to FileDelete. If not, it sets a FileNotFound error carrying the FileId
 * and ends in Failed. FileDelete removes the record by the loaded entity's Id and always proceeds
 * to Success, which returns the entity as it was read before deletion.
 */
using System.ComponentModel.DataAnnotations;
using CRUD.Core.Contract;
using CRUD.Models.FileBinding;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    [Process("System.Files.Delete")]
    public class SystemFilesDelete
        : BaseTypedProcess<SystemFilesDeleteInitObject, SystemFilesDeleteContext, SystemFilesDeleteProcessResult>,
          IProcessScript
    {
        public SystemFilesDelete(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");
            stage.GetNextStage = () => FileRead;
            return stage;
        }

        public CRUDQuerySingle<FileBindingEntity> FileRead()
        {
            var stage = new CRUDQuerySingle<FileBindingEntity>("Чтение файла");
            // Looks the record up directly by the caller-supplied FileId.
            stage.GetData = data => CRUDQuerySingleRequest.Create(InitObject.FileId);
            stage.GetNextStage = result =>
            {
                if (result.Model != null)
                {
                    Context.File = result.Model;

                    return FileDelete;
                }

                // The FileId is attached as a parameter so the failure names the missing id.
                Error = SALError.Create(SystemFilesDeleteErrors.FileNotFound, "Файл не найден", Params.Of("FileId", InitObject.FileId));

                return Failed;
            };
            return stage;
        }

        public CRUDDelete<FileBindingEntity> FileDelete()
        {
            var stage = new CRUDDelete<FileBindingEntity>("Удаление файла");
            // Uses the Id of the entity FileRead found rather than the raw input, so this stage
            // depends on Context.File being set.
            stage.GetData = data => CRUDDeleteRequest.Create(Context.File.Id);
            stage.GetNextStage = result =>
            {
                // The delete result is not inspected; every delete outcome routes to Success.
                return Success;
            };
            return stage;
        }

        public EndDefinition Failed()
        {
            var stage = new EndDefinition("Failed");
            stage.GetData = data => FailedResult(Error);
            return stage;
        }

        public EndDefinition Success()
        {
            var stage = new EndDefinition("Success");
            // Returns the entity captured before deletion, not anything read afterwards.
            stage.GetData = data => SuccessResult(new SystemFilesDeleteProcessResult {File = Context.File});
            return stage;
        }
    }

    public class SystemFilesDeleteInitObject
    {
        [Required]
        public string FileId { get; set; }
    }

    /// <summary>
    /// Filled only by FileRead and read by FileDelete and Success.
    /// </summary>
    public class SystemFilesDeleteContext
    {
        public FileBindingEntity File { get; set; }
    }

    public class SystemFilesDeleteProcessResult
    {
        public FileBindingEntity File { get; set; }
    }

    
}
