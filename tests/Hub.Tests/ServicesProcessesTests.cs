/*
 * Runs the System processes for mail, invitations, files, events and contour info, then checks
 * their answers, the rows they leave and the mails actually received. MailReady prepares scheduler
 * jobs, mail settings and the invite template before any test that sends mail. MailsTo reads back
 * what the MailServer, resolved from the host's container, has stored. Some processes are called
 * with Run and others with RunToEnd. The file workflow starts through ELTATIX.Start, which takes a
 * Process name and an InitObject.
 */
using System.Text;
using Autofac;
using Hub.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The System processes that command the platform's services, typed at the host's dispatch, and the rules they check.</summary>
    [Collection("hub")]
    public class ServicesProcessesTests
    {
        /// <summary>
        /// Bytes uploaded by the file test and later compared, byte for byte, with what the signed
        /// URL serves back.
        /// </summary>
        private static readonly byte[] Png =
        [
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52,
            0, 0, 0, 3, 0, 0, 0, 2, 8, 2, 0, 0, 0, 0x12, 0x16, 0xF1, 0x4D
        ];

        private readonly HubFixture _hub;
        private readonly MailServer _mail;

        public ServicesProcessesTests(HubFixture hub)
        {
            _hub = hub;
            // The MailServer comes from the host's Autofac container. It supplies the host and
            // port the mail settings point at, and the folder where received mails are stored.
            _mail = hub.Host.Container.Resolve<MailServer>();
        }

        /// <summary>The contour's mail settings (env group Mail) pointing at the mail stand-in, and the invitation's template.</summary>
        private async Task MailReady()
        {
            (await _hub.Run("System.Scheduler.Jobs.Seed {}")).Ok();
            (await _hub.Run("EnvironmentValues.DeleteAll {}")).Ok();
            // Jobs.Seed runs first so the scheduler job that sends mail exists. Environment values
            // are cleared so only these settings remain. Host and port come from the MailServer,
            // so delivery ends up in its folder.
            var mail = new Dictionary<string, string>
            {
                ["Provider"] = "smtp", ["From"] = "Hub <hub@localhost>", ["SmtpHost"] = _mail.Host,
                ["SmtpPort"] = _mail.Port.ToString(), ["SmtpUser"] = "hub", ["SmtpPassword"] = "secret"
            };
            (await _hub.Run("EnvironmentValues.AddList", new { Models = mail.Select(m => new { Group = "Mail", Name = m.Key, m.Value }) })).Ok();
            // Templates are handled through the model service directly, not through Run. The list
            // in the QueryFilter answer is taken as its first array-valued property, whatever its
            // key.
            var templates = _hub.Host.Models.GetService("MailTemplate");
            var old = await templates.ExecuteAsync("QueryFilter", new JObject());
            // Every existing template is deleted so the auth.invite added below cannot collide
            // with an earlier one.
            foreach (var template in old.Properties().First(p => p.Value is JArray).Value)
                await templates.ExecuteAsync("Delete", new JObject { ["Id"] = template["Id"] });
            // The template uses Name, Link and ExpiresAt. The mail rules test depends on a send
            // that gives only Name being refused.
            await templates.ExecuteAsync("Add", JObject.FromObject(new
            {
                Name = "auth.invite", Subject = "Приглашение", Html = "<p>{{Name}}: <a href=\"{{{Link}}}\">войти</a></p>", Text = "{{Name}}: {{{Link}}} до {{ExpiresAt|yyyy-MM-dd}}"
            }));
        }

        /// <summary>The mails the stand-in keeps for an address, with their base64 parts decoded.</summary>
        private string[] MailsTo(string address) => Directory.GetFiles(_mail.Folder, "*.eml")
            .Select(File.ReadAllText)
            .Where(m => m.Contains($"X-Envelope-To: <{address}>"))
            .Select(m => m + string.Concat(m.Split("\r\n\r\n").Skip(1).Select(part =>
            {
                // Each part after a blank line is cut at the next boundary line starting "\r\n--",
                // stripped of line breaks and decoded as UTF-8 base64. A part that is not base64
                // throws FormatException and adds "". The decoded text is appended to the raw
                // mail, so assertions can match either form.
                try { return Encoding.UTF8.GetString(Convert.FromBase64String(part.Split("\r\n--")[0].Replace("\r\n", ""))); }
                catch (FormatException) { return ""; }
            })))
            .ToArray();

        [Fact]
        public async Task InvitationQueuesAMailThatTheSchedulerDelivers()
        {
            await MailReady();
            // The Guid in the address keeps mails from other tests and runs out of MailsTo's
            // match.
            var email = $"ann.{Guid.NewGuid():N}@example.org";

            var invite = (await _hub.Run("System.Auth.Invite", new { Email = email, Name = "Ann", Roles = new[] { "user" }, RegisterUrl = "http://localhost/register" })).Ok();

            // The MailId prefix shows the smtp provider was used. Url is the RegisterUrl with a
            // token query added.
            Assert.StartsWith("smtp:", (string)invite["MailId"]);
            Assert.StartsWith("http://localhost/register?token=", (string)invite["Url"]);
            var mail = Assert.Single(MailsTo(email));
            Assert.Contains("Здравствуйте, Ann: " + (string)invite["Url"], mail);
            // The mail log row for the address names its scheduler run. That run's attempt reads
            // succeeded with Number 1, so delivery went through the scheduler on the first try.
            var log = (await _hub.Run("MailLogs.QueryFilterSingle", new { Filter = new { Name = "To", Type = "string", Compare = "Equal", Value = email } })).Ok()["Model"];
            var attempt = (await _hub.Run("SchedulerAttempts.QueryFilterSingle", new { Filter = new { Name = "Run_Id", Type = "long", Compare = "Equal", Value = (long)log["RunId"] } })).Ok()["Model"];
            Assert.Equal(("succeeded", 1), ((string)attempt["Status"], (int)attempt["Number"]));
        }

        [Fact]
        public async Task FileIsUploadedAttachedListedModeratedAndDeleted()
        {
            // UploadStart answers a FileId and an UploadUrl. The file's bytes are then sent with
            // an HTTP PUT to that URL, outside the command dispatch.
            var start = (await _hub.RunToEnd("ELTATIX.Start", new
            {
                Process = "System.Common.Files.UploadStart",
                InitObject = new { Purpose = "avatar", Visibility = "public", Moderation = "pending", Kinds = new[] { "image" }, MaxSizeMb = 1 }
            })).Ok()["Result"];
            var fileId = (string)start["FileId"];
            using var http = new HttpClient();
            (await http.PutAsync((string)start["UploadUrl"], new ByteArrayContent(Png))).EnsureSuccessStatusCode();

            // Attach binds the uploaded file to the reference user/1. The answer reads attached,
            // with a Width taken from the uploaded image.
            var attached = (await _hub.RunToEnd("ELTATIX.Start", new { Process = "System.Common.Files.Attach", InitObject = new { FileId = fileId, Ref = "user/1" } })).Ok();
            Assert.Equal("attached", (string)attached["Result"]["File"]["Status"]);
            Assert.Equal(3, (int)attached["Result"]["File"]["Width"]);

            // While moderation is pending, the URL carries a sig parameter, and fetching it
            // returns exactly the uploaded bytes.
            var signed = (string)(await _hub.Run("System.Files.Urls", new { FileIds = new[] { fileId } })).Ok()["Urls"][0]["Url"];
            Assert.Contains("sig=", signed);
            Assert.Equal(Png, await http.GetByteArrayAsync(signed));

            var moderated = (await _hub.RunToEnd("System.Files.Moderate", new { FileId = fileId, Decision = "approve" })).Ok();
            Assert.Equal("approved", (string)moderated["Result"]["File"]["Moderation"]);
            // After approval the same file's URL comes without a sig parameter.
            var open = (string)(await _hub.Run("System.Files.Urls", new { FileIds = new[] { fileId } })).Ok()["Urls"][0]["Url"];
            Assert.DoesNotContain("sig=", open);

            var deleted = (await _hub.RunToEnd("System.Files.Delete", new { FileId = fileId })).Ok();
            Assert.Equal("deleted", (string)deleted["Result"]["File"]["Status"]);
            // Once the file is deleted, Urls answers no entry for it.
            Assert.Empty((await _hub.Run("System.Files.Urls", new { FileIds = new[] { fileId } })).Ok()["Urls"]);
        }

        [Fact]
        public async Task EventIsUpsertedThenRemoved()
        {
            var name = $"Order.Paid{Guid.NewGuid():N}";

            // A new event answers the draft key it wrote, in the form Module/Type/Name.
            var added = (await _hub.Run("System.Event.Upsert", new { Name = name, Description = "paid", Exposure = "Both", Properties = new[] { new { Name = "OrderId", Type = "long" } }, Layer = "app" })).Ok();
            Assert.Equal(new[] { $"EVENT/CATALOG/{name}" }, added["Drafts"].Select(d => (string)d));
            // Upsert keys on Name. The second call sends only a Description and updates the row
            // with the same Id.
            var updated = (await _hub.Run("System.Event.Upsert", new { Name = name, Description = "paid twice" })).Ok();
            Assert.Equal((long)added["Event"]["Id"], (long)updated["Event"]["Id"]);
            Assert.Equal("paid twice", (string)updated["Event"]["Description"]);

            // RecordDeleted confirms the row went. A second Remove finds nothing and is refused
            // with EventNotFound.
            var removed = (await _hub.Run("System.Event.Remove", new { Name = name })).Ok();
            Assert.True((bool)removed["RecordDeleted"]);
            (await _hub.Run("System.Event.Remove", new { Name = name })).IsError("EventNotFound");
        }

        [Fact]
        public async Task FileProcessesRefuseAFileWithoutItsBinding()
        {
            (await _hub.RunToEnd("System.Files.Delete {\"FileId\":\"nofile\"}")).IsError("FileNotFound");
            (await _hub.RunToEnd("System.Files.Moderate {\"FileId\":\"nofile\",\"Decision\":\"approve\"}")).IsError("FileNotFound");
            (await _hub.RunToEnd("ELTATIX.Start {\"Process\":\"System.Common.Files.Attach\",\"InitObject\":{\"FileId\":\"nofile\",\"Ref\":\"x\"}}")).IsError("FileNotFound");

            // The upload is started but no PUT follows. Attach therefore knows the FileId yet is
            // refused with FileNotUploaded rather than FileNotFound.
            var start = (await _hub.RunToEnd("ELTATIX.Start {\"Process\":\"System.Common.Files.UploadStart\",\"InitObject\":{\"Purpose\":\"doc\"}}")).Ok();
            var notUploaded = new { Process = "System.Common.Files.Attach", InitObject = new { FileId = (string)start["Result"]["FileId"], Ref = "x" } };
            (await _hub.RunToEnd("ELTATIX.Start", notUploaded)).IsError("FileNotUploaded");
        }

        [Fact]
        public async Task MailAndInvitationRulesAreKept()
        {
            // The first Send names a template that does not exist. The second gives auth.invite
            // only Name while the template also uses Link and ExpiresAt, so it is refused with
            // MailTemplateVariableMissing.
            await MailReady();
            (await _hub.RunToEnd("ELTATIX.Start {\"Process\":\"System.Common.Mail.Send\",\"InitObject\":{\"To\":\"a@example.org\",\"Template\":\"no.such\"}}")).IsError("MailTemplateNotFound");
            (await _hub.RunToEnd("ELTATIX.Start {\"Process\":\"System.Common.Mail.Send\",\"InitObject\":{\"To\":\"a@example.org\",\"Template\":\"auth.invite\",\"Data\":{\"Name\":\"A\"}}}")).IsError("MailTemplateVariableMissing");

            // The second invite to the same address, sent while the first is pending, is refused.
            // MailsTo still finds the single mail from the first.
            var email = $"bob.{Guid.NewGuid():N}@example.org";
            (await _hub.Run("System.Auth.Invite", new { Email = email, RegisterUrl = "http://localhost/r" })).Ok();
            (await _hub.Run("System.Auth.Invite", new { Email = email, RegisterUrl = "http://localhost/r" })).IsError("InvitationPending");
            Assert.Single(MailsTo(email));
        }

        [Fact]
        public async Task ContourInfoTellsItsBranchProtectionEnvironmentAndArtifacts()
        {
            // The first eight hex digits of a Guid give a unique name, used both for an
            // environment value and an event.
            var name = "Info" + Guid.NewGuid().ToString("N")[..8];
            (await _hub.Run("EnvironmentValues.Add", new { Group = "Contour", Name = name, Value = "on" })).Ok();
            (await _hub.Run("System.Event.Upsert", new { Name = name, Description = "info", Exposure = "Both", Properties = new[] { new { Name = "Id", Type = "long" } }, Layer = "app" })).Ok();

            // The event is removed right after GetInfo and before any assertion, so a failing
            // assertion cannot leave it behind.
            var info = (await _hub.Run("System.Contour.GetInfo {}")).Ok();
            (await _hub.Run("System.Event.Remove", new { Name = name })).Ok();

            // The Identity mode is dynamic, and its Branch equals the Branch under Protection.
            Assert.Equal(("dynamic", (string)info["Protection"]["Branch"]), ((string)info["Identity"]["Mode"], (string)info["Identity"]["Branch"]));
            Assert.Equal("on", (string)info["Env"].Single(e => (string)e["Name"] == name)["Value"]);
            // The artifacts counted by project from the table agree with the runtime's own count of its drafts
            Assert.True((int)info["Projects"].Single(p => (string)p["project"] == "EVENT")["draft"] >= 1);
            Assert.Equal((int)info["Identity"]["Drafts"], info["Projects"].Sum(p => (int)p["draft"]));
        }
    }
}
