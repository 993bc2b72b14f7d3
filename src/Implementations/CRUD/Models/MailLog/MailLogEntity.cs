/*
 * Row shape for system.mail_log, keyed by a long Id through IEntity<long>. To and Status carry
 * [Required], and Status is limited to queued, sent or failed. Every field other than Id may be
 * null.
 */
using CRUD.Core.Definitions;
using System;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.MailLog
{
    public class MailLogEntity : IEntity<long>
    {
        public long Id { get; set; }

        [Required]
        public string To { get; set; }

        public string Subject { get; set; }

        [Required]
        [AllowedValues("queued", "sent", "failed")]
        public string Status { get; set; }

        public long? RunId { get; set; }

        public string MailId { get; set; }

        public string Error { get; set; }

        public DateTime? CreatedAt { get; set; }

        public DateTime? SentAt { get; set; }
    }
}
