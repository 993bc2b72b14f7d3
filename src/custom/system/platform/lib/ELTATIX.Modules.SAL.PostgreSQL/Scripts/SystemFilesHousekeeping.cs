/*
 * Input, shared loop state and result for housekeeping. Null settings fall back to defaults inside
 * the process, Queue shrinks by one per file, Current holds the file being handled, and Purged
 * counts successes.
 */
using System.ComponentModel.DataAnnotations;
using CRUD.Models.FileBinding;

namespace ELTATIX.Sources.PROCESS;

public class SystemFilesHousekeepingInitObject
{
    public int? RetentionDays { get; set; }  // По умолчанию 30
    public int? Limit { get; set; }          // По умолчанию 500
    public Newtonsoft.Json.Linq.JObject Scheduler { get; set; }
}

public class SystemFilesHousekeepingContext
{
    public FileBindingEntity[] Queue { get; set; }
    public FileBindingEntity Current { get; set; }
    public long Purged { get; set; }
}

public class SystemFilesHousekeepingProcessResult
{
    public long Purged { get; set; }
}
