/*
 * Describes mail log records to the CRUD layer: the system.mail_log table, a long Id key, and the
 * eight columns MailLogEntity declares, with To and Status required.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.MailLog
{
    public static class MailLogConfig
    {
        /// <summary>
        /// Status is limited to queued, sent or failed, which matches the entity's AllowedValues.
        /// The Handlers list includes Add and Update but no Delete handler, so rows can be created
        /// and changed through this model but no removal is declared.
        /// </summary>
        public static readonly ModelConfig Value = new()
        {
            Name = "MailLog",
            Table = "system.mail_log",
            ServiceType = "MailLogs",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Properties = new PropertyConfig[]
            {
                new(){Name = "To", Type = "string", IsRequired = true},
                new(){Name = "Subject", Type = "string"},
                new(){Name = "Status", Type = "string", IsRequired = true, Enums = ["queued","sent","failed"] },
                new(){Name = "RunId", Type = "long?"},
                new(){Name = "MailId", Type = "string"},
                new(){Name = "Error", Type = "string"},
                new(){Name = "CreatedAt", Type = "DateTime?"},
                new(){Name = "SentAt", Type = "DateTime?"},
            },
            Handlers = new[]
            {
                "Add",
                "Get",
                "GetAll",
                "GetList",
                "QueryFilter",
                "QueryFilterFirst",
                "QueryFilterSingle",
                "Update",
                "Config",
            }
        };
    }
}
