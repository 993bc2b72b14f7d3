/*
 * Declares only data shapes for an invitation process: the input (email, name, roles, lifetime in
 * hours, registration URL), a context holding the invitation object, URL and mail id, a result
 * that returns these with an expiry time, and one error code. No logic is defined here.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemAuthInviteInitObject
    {
        public string Email { get; set; }
        public string Name { get; set; }
        public JArray Roles { get; set; }
        public long TtlHours { get; set; }
        public string RegisterUrl { get; set; }
    }

    public class SystemAuthInviteContext
    {
        public JObject Invite { get; set; }
        public string Url { get; set; }
        public string MailId { get; set; }
    }

    public class SystemAuthInviteProcessResult
    {
        public long Id { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Nullable, so a result can omit the expiry time.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
        public string Url { get; set; }
        public string MailId { get; set; }
    }

    public class SystemAuthInviteErrors
    {
        [Description("Приглашение выдано, письмо не отправлено — ссылка в тексте ошибки")]
        public const string MailNotSent = "MailNotSent";
    }
}
