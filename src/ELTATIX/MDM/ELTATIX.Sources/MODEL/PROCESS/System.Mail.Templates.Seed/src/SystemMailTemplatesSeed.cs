/*
 * Seeds the mail templates that other platform processes look up by name, adding each missing one
 * and rewriting one that differs only when Overwrite is set. Start loads the fixed list from Seed
 * into the context. Then TemplateNext, TemplateGet and either TemplateAdd or TemplateUpdate run
 * once per template, and every path returns to TemplateNext. The context carries the list, the
 * cursor, the template being handled, the found record's id and three counters, which Success
 * reports. Each template raises exactly one counter, so at Success Added + Updated + Skipped
 * equals the number of seeded templates.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Models.MailTemplate;
using CRUD.Core.Contract;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// When false, a template found by name is only counted as skipped, even if its Subject, Html
    /// or Text differ.
    /// </summary>
    public class SystemMailTemplatesSeedInitObject
    {
        // Переписать шаблоны, которые в контуре уже есть и отличаются от засеваемых
        public bool Overwrite { get; set; }
    }

    /// <summary>
    /// Loop state shared by all stages; Index always points at the next template to take, so it is
    /// one past Current while that template is handled.
    /// </summary>
    public class SystemMailTemplatesSeedContext
    {
        public MailTemplateEntity[] Templates { get; set; }
        public int Index { get; set; }
        public MailTemplateEntity Current { get; set; }
        /// <summary>
        /// Id of the found record; TemplateGet sets it just before going to TemplateUpdate, which
        /// is its only reader.
        /// </summary>
        public long CurrentId { get; set; }
        public long Added { get; set; }
        public long Updated { get; set; }
        public long Skipped { get; set; }
    }

    /// <summary>
    /// Filled from the context counters by Success.
    /// </summary>
    public class SystemMailTemplatesSeedProcessResult
    {
        public long Added { get; set; }
        public long Updated { get; set; }
        public long Skipped { get; set; }
    }

    [Process("System.Mail.Templates.Seed")]
    public class SystemMailTemplatesSeed : BaseTypedProcess<SystemMailTemplatesSeedInitObject, SystemMailTemplatesSeedContext, SystemMailTemplatesSeedProcessResult>, IProcessScript
    {
        public SystemMailTemplatesSeed(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "system";

        // Шаблоны, которые процессы платформы ищут по имени (System.Common.Mail.Send: Template)
        private static MailTemplateEntity[] Seed() => new[]
        {
            // System.Auth.Invite: Name, Link, ExpiresAt
            new MailTemplateEntity
            {
                // Name is the lookup key in TemplateGet and is never patched, so renaming it here
                // adds a new record on the next run and leaves the old one in place.
                Name = "auth.invite",
                Subject = "Приглашение в платформу",
                Html = "<p>{{Name}}!</p>\n" +
                       "<p>Вас пригласили в платформу. Чтобы завести учётную запись, перейдите по ссылке:</p>\n" +
                       "<p><a href=\"{{Link}}\">{{Link}}</a></p>\n" +
                       "<p>Ссылка действует до {{ExpiresAt|dd.MM.yyyy HH:mm}} (UTC).</p>",
                Text = "{{Name}}!\n\n" +
                       "Вас пригласили в платформу. Чтобы завести учётную запись, перейдите по ссылке:\n" +
                       "{{Link}}\n\n" +
                       "Ссылка действует до {{ExpiresAt|dd.MM.yyyy HH:mm}} (UTC).",
            },
        };

        // Start: засев шаблонов писем
        public StartDefinition Start()
        {
            StartDefinition stage = new StartDefinition("Start");

            stage.GetNextStage = () =>
            {
                // Seed builds a fresh array on each call and the cursor restarts at zero, so every
                // run walks the whole list from the first template.
                Context.Templates = Seed();
                Context.Index = 0;

                return TemplateNext;
            };

            return stage;
        }

        // Failed
        public EndDefinition Failed()
        {
            EndDefinition stage = new EndDefinition("Failed");

            stage.GetData = stage =>
            {
                // End stage that reports the process Error as a failed result.
                return FailedResult(Error);
            };

            return stage;
        }

        // Success
        public EndDefinition Success()
        {
            EndDefinition stage = new EndDefinition("Success");

            stage.GetData = stage =>
            {
                // With the single seeded template, one run ends with exactly one of Added, Updated
                // or Skipped equal to 1 and the others 0.
                return SuccessResult(new SystemMailTemplatesSeedProcessResult
                {
                    Added = Context.Added,
                    Updated = Context.Updated,
                    Skipped = Context.Skipped,
                });
            };

            return stage;
        }

        // TemplateNext
        public TransformDefinition TemplateNext()
        {
            TransformDefinition stage = new TransformDefinition("Следующий шаблон");

            stage.GetNextStage = () =>
            {
                // Loop exit: the first pass takes index 0 and moves Index to 1; the next pass sees
                // 1 >= 1 and ends in Success.
                if (Context.Index >= Context.Templates.Length)
                {
                    return Success;
                }

                Context.Current = Context.Templates[Context.Index];
                // The cursor moves before the lookup, so every branch that comes back here sees
                // the next template; without this step the same template would be processed
                // forever.
                Context.Index++;

                return TemplateGet;
            };

            return stage;
        }

        // TemplateGet
        public CRUDQuerySingle<MailTemplateEntity> TemplateGet()
        {
            CRUDQuerySingle<MailTemplateEntity> stage = new CRUDQuerySingle<MailTemplateEntity>("Ищем шаблон по имени");

            stage.GetData = stage =>
            {
                // Default is set on the request; the next stage treats a null Model as meaning no
                // template has this name.
                CRUDQuerySingleRequest request = new CRUDQuerySingleRequest
                {
                    Default = true,
                };

                request.Filter = QB.Filter("And",
                    QB.Condition("string", "Name", "Equal", Context.Current.Name));

                return request;
            };

            stage.GetNextStage = result =>
            {
                if (result.Model == null)
                {
                    return TemplateAdd;
                }

                // Шаблон уже такой — трогать нечего; иной — только по Overwrite
                bool same = result.Model.Subject == Context.Current.Subject
                    && result.Model.Html == Context.Current.Html
                    && result.Model.Text == Context.Current.Text;

                // Example: the stored Subject differs and Overwrite is false, so the template is
                // counted as skipped even though it differs; with Overwrite true it goes to
                // TemplateUpdate. Name is not compared because the lookup already matched on it.
                if (same || !InitObject.Overwrite)
                {
                    Context.Skipped++;

                    return TemplateNext;
                }

                Context.CurrentId = result.Model.Id;

                return TemplateUpdate;
            };

            return stage;
        }

        // TemplateAdd
        public CRUDAdd<MailTemplateEntity> TemplateAdd()
        {
            CRUDAdd<MailTemplateEntity> stage = new CRUDAdd<MailTemplateEntity>("Добавляем шаблон");

            stage.GetData = stage =>
            {
                // The seeded entity itself is sent, with Name, Subject, Html and Text exactly as
                // written in Seed.
                return Context.Current;
            };

            stage.GetNextStage = result =>
            {
                Context.Added++;

                return TemplateNext;
            };

            return stage;
        }

        // TemplateUpdate
        public CRUDUpdate<MailTemplateEntity> TemplateUpdate()
        {
            CRUDUpdate<MailTemplateEntity> stage = new CRUDUpdate<MailTemplateEntity>("Переписываем шаблон");

            stage.GetData = stage =>
            {
                // The patch targets the found id and sets only the three compared fields, so Name
                // and any other stored field stay unchanged.
                return CRUDPatch.Of<MailTemplateEntity>(Context.CurrentId)
                    .Set(x => x.Subject, Context.Current.Subject)
                    .Set(x => x.Html, Context.Current.Html)
                    .Set(x => x.Text, Context.Current.Text);
            };

            stage.GetNextStage = result =>
            {
                Context.Updated++;

                return TemplateNext;
            };

            return stage;
        }
    }
}
