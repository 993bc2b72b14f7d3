/*
 * Runs one cleanup batch as a loop of stages. CandidatesGet loads matching records into
 * Context.Queue, FileNext moves the head of the queue into Context.Current, BytesDelete removes
 * that file's stored bytes, and BindingPurge sets its status to 'purged' and adds one to
 * Context.Purged before returning to FileNext. The loop ends in Success once the queue is empty.
 * An error in either per-file step ends the whole run in Failed, so files handled before it stay
 * purged and the remaining queued files are left untouched.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using CRUD.Core.Contract;
using CRUD.Models.FileBinding;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS;

/// <summary>
/// Housekeeping — уборка файлов
/// 
/// ЧТО: находит файлы, которые пора убирать, и для каждого удаляет байты из
///      хранилища + переводит запись в 'purged'.
/// 
/// Когда убирать:
///   - status = 'pending'  и срок загрузки (ExpiresAt) истёк
///   - status = 'deleted'  и с удаления прошло RetentionDays (по умолчанию 30)
///
/// ⚠️ ВНИМАНИЕ: процесс НЕОБРАТИМО удаляет байты.
/// </summary>
[Process("System.Files.Housekeeping")]
public class SystemFilesHousekeeping : BaseTypedProcess<SystemFilesHousekeepingInitObject, SystemFilesHousekeepingContext, SystemFilesHousekeepingProcessResult>, IProcessScript
{
    public SystemFilesHousekeeping(JToken initObject, JObject session)
        : base(initObject, session)
    { }
    
    public override string Layer => "system";

    public StartDefinition Start() =>
        new StartDefinition("Start")
        {
            GetNextStage = () => CandidatesGet,
        };

    public EndDefinition Failed() =>
        new EndDefinition("Failed")
        {
            GetData = stage => FailedResult(Error)
        };

     public EndDefinition Success() =>
        new EndDefinition("Success")
        {
            GetData = stage => SuccessResult(new SystemFilesHousekeepingProcessResult
                {
                    Purged = Context.Purged,
                })
        };

    public CRUDQuery<FileBindingEntity> CandidatesGet() => // Получаем очередь на уборку
        new("Получаем файлы на уборку")
        {
            GetData = stage => 
            {
                // Read the clock once so both filter branches compare against the same instant.
                var now = DateTime.UtcNow;

                // With RetentionDays unset, the cutoff is 30 days before now: a record deleted 31
                // days ago matches and one deleted 29 days ago does not, because LessThan is
                // strict. A value of 0 makes every record deleted before now a candidate. Ordering
                // by Id with Limit (500 when unset) makes one run take at most that many records,
                // lowest Ids first.
                return new CRUDQueryRequest
                {
                    Filter = Filter("Or",
                        Group("And",
                            Condition("string",   "Status",    "Equal",    "pending"),
                            Condition("DateTime", "ExpiresAt", "LessThan", now)
                        ),
                        Group("And",
                            Condition("string",   "Status",    "Equal",    "deleted"),
                            Condition("DateTime", "DeletedAt", "LessThan", now.AddDays(-(this.InitObject.RetentionDays ?? 30)))
                        )
                    ),
                    OrderBy = new () { Name = "Id", Desc = false },
                    Limit = this.InitObject.Limit ?? 500
                };
            },
            GetNextStage = result =>
            {
                // The queue is the only source of work for the loop, and nothing else adds to it
                // during the run.
                Context.Queue = result.Models;

                return () => FileNext();
            }
        };

    public TransformDefinition FileNext() =>
        new ("Следующий файл")
        {
            GetNextStage = () => 
            {
                // Pop the head: FirstOrDefault yields null on an empty queue, and Skip(1) on an
                // empty array yields an empty array, so repeated calls stay well defined.
                Context.Current = Context.Queue.FirstOrDefault();
                Context.Queue = Context.Queue.Skip(1).ToArray();

                // A null Current means the queue is drained, which is the only way the loop
                // reaches Success.
                return Context.Current != null ? () => BytesDelete() : () => Success();
            }
        };

    /// <summary>
    /// Bytes are deleted by the file's FileId, while BindingPurge patches the record by its own Id.
    /// Bytes go first, so a record is marked purged only after the bytes delete succeeded.
    /// </summary>
    public CommandDefinition BytesDelete() =>
        new ("Удаляем байты из хранилища", "Files.Delete")
        {
            GetData = stage => new
            {
                fileId = Context.Current.FileId
            },
            GetNextStage = () => () => BindingPurge(),
            GetNextErrorStage = () => () => Failed()
        };

    public CRUDUpdate<FileBindingEntity> BindingPurge() => // Отмечаем файл убранным
        new ("Отмечаем файл убранным")
        {
            GetData = stage => CRUDPatch.Of<FileBindingEntity>(Context.Current.Id)
                .Set(x => x.Status, "purged"),

            GetNextStage = result =>
            {
                // Counts only records whose patch succeeded, and the Failed result does not report
                // this count.
                Context.Purged++;

                return () => FileNext();
            },

            GetNextErrorStage = () => () => Failed()
        };
}
