/*
 * Describes the SchedulerAttempt model to the CRUD layer: the crud_attempt table in the scheduler
 * database, a long Id key, and the seven columns that SchedulerAttemptEntity also declares.
 */
using CRUD.Core.Settings;
using SAL.Schema;
using System;

namespace CRUD.Models.SchedulerAttempt
{
    public static class SchedulerAttemptConfig
    {
        /// <summary>
        /// The Handlers list holds only read handlers and Config, with no Add, Update or Delete.
        /// Status accepts just the four listed values, which match the entity's AllowedValues.
        /// </summary>
        public static readonly ModelConfig Value = new()
        {
            Name = "SchedulerAttempt",
            Table = "crud_attempt",
            ServiceType = "SchedulerAttempts",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Database = "scheduler",
            ExternalTable = true,
            Properties = new PropertyConfig[]
            {
                new(){Name = "Run_Id", Type = "long", IsRequired = true},
                new(){Name = "Number", Type = "int", IsRequired = true},
                new(){Name = "Process_Id", Type = "long?"},
                new(){Name = "Started_At", Type = "DateTime", IsRequired = true},
                new(){Name = "Finished_At", Type = "DateTime?"},
                new(){Name = "Status", Type = "string", IsRequired = true, Enums = ["running","succeeded","failed","lost"] },
                new(){Name = "Error", Type = "JObject"},
            },
            Handlers = new[]
            {
                "Get",
                "GetAll",
                "QueryFilter",
                "QueryFilterFirst",
                "QueryFilterSingle",
                "Config",
            }
        };
    }
}
