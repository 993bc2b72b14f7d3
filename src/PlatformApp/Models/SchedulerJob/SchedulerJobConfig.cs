using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.SchedulerJob;

public static class SchedulerJobConfig
{
    /// <summary>
    /// Table must stay "crud_job" as in SchedulerJobEntityConfiguration, and Handlers must match
    /// the executor's switch.
    /// </summary>
    public static readonly ModelConfig Value = new()
    {
        Name = "SchedulerJob",
        Table = "crud_job",
        ServiceType = "SchedulerJobs",
        KeyName = "Id",
        KeyType = "long",
        Type = "DapperSimple",
        Database = "scheduler",
        ExternalTable = true,
        Properties = new PropertyConfig[]
        {
            new(){Name = "Name", Type = "string", IsRequired = true},
            new(){Name = "Process", Type = "string", IsRequired = true},
            new(){Name = "Cron", Type = "string"},
            new(){Name = "Enabled", Type = "bool"},
            new(){Name = "Retry", Type = "JObject"},
        },
        Handlers = new[]
        {
            "Add",
            "Get",
            "GetAll",
            "QueryFilter",
            "QueryFilterFirst",
            "QueryFilterSingle",
            "Update",
            "Config",
        }
    };
}
