/*
 * Describes the SchedulerRun model as data: the crud_run table in the scheduler database, marked
 * ExternalTable, with a long Id key and a typed column list that has required flags. It also names
 * the handlers the model offers, and each of them is a read or Config. None of them creates,
 * updates or deletes.
 */
using CRUD.Core.Settings;
using SAL.Schema;
using System;
namespace CRUD.Models.SchedulerRun
{
    public static class SchedulerRunConfig
    {
        /// <summary>
        /// SchedulerRunRepository passes this same instance to its base constructor. Id appears
        /// only as KeyName, not in Properties. Status allows six values, matching the AllowedValues
        /// attribute on the entity.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig
        {
            Name = "SchedulerRun",
            Table = "crud_run",
            ServiceType = "SchedulerRuns",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Database = "scheduler",
            ExternalTable = true,
            Properties = new[]
            {
                new PropertyConfig { Name = "Job_Id", Type = "long", IsRequired = true },
                new PropertyConfig { Name = "Scheduled_At", Type = "DateTime", IsRequired = true },
                new PropertyConfig { Name = "Started_At", Type = "DateTime?" },
                new PropertyConfig { Name = "Finished_At", Type = "DateTime?" },
                new PropertyConfig { Name = "Status", Type = "string", IsRequired = true, Enums = new object[] { "pending", "running", "retry-wait", "succeeded", "failed", "cancelled" } },
                new PropertyConfig { Name = "Attempts", Type = "int", IsRequired = true },
                new PropertyConfig { Name = "Last_Error", Type = "JObject" },
                new PropertyConfig { Name = "Result", Type = "JObject" },
                new PropertyConfig { Name = "Reason", Type = "string" }
            },
            Handlers = new[] {
                "Get",
                "GetAll",
                "QueryFilter",
                "QueryFilterFirst",
                "QueryFilterSingle",
                "Config"
            }
        };
    }
}
