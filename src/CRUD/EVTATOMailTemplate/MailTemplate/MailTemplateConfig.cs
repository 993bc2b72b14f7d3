/*
 * Declares the MailTemplate model description that the executor validates against, returns from
 * Config and passes to the repository base. Name is the only required property, and the Handlers
 * list names exactly the seven commands that the executor's switch accepts.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.MailTemplate
{
    public static class MailTemplateConfig
    {
        /// <summary>
        /// A single static instance, created once and read by both the executor and the repository.
        /// </summary>
        public static readonly ModelConfig Value = new()
        {
            Name = "MailTemplate",
            Table = "system.mail_template",
            ServiceType = "MailTemplates",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Properties = new PropertyConfig[]
            {
                new(){Name = "Name", Type = "string", IsRequired = true},
                new(){Name = "Subject", Type = "string"},
                new(){Name = "Html", Type = "string"},
                new(){Name = "Text", Type = "string"},
                new(){Name = "Body", Type = "string"},
                new(){Name = "HtmlBody", Type = "bool"},
                new(){Name = "Data", Type = "JObject"},
            },
            Handlers = new[]
            {
                "Add",
                "QueryFilter",
                "QueryFilterFirst",
                "QueryFilterSingle",
                "Update",
                "Delete",
                "Config",
            }
        };
    }
}
