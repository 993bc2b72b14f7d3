/*
 * Holds one mail template row: a long key, the required Name, subject and body texts, an HtmlBody
 * flag and JSON Data stored as jsonb.
 */
using CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.MailTemplate
{
    public class MailTemplateEntity : IEntity<long>
    {
        public long Id { get; set; }

        [Required]
        public string Name { get; set; }

        public string Subject { get; set; }

        public string Html { get; set; }

        public string Text { get; set; }

        public string Body { get; set; }

        public bool HtmlBody { get; set; }

        public JObject Data { get; set; }
    }
}
