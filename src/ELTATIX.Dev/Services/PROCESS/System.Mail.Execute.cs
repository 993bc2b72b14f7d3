/*
 * Sends one e-mail through a provider helper, using settings read from environment values. Start
 * leads to SettingsGet, which loads every environment value of group Mail into a name-to-value
 * JObject in Context. Send then passes those settings, with the recipient, subject, HTML and text
 * bodies, to MailHelper and stores the returned mail id. A provider exception is mapped to one of
 * two error codes and ends in Failed. Otherwise Success returns the mail id together with the
 * recipient and log id echoed from the input.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;
using CRUD.Core;
using CRUD.Core.Contract;
using CRUD.Models.EnvironmentValue;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemMailExecuteInitObject
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public string Html { get; set; }

        public string Text { get; set; }

        public long MailLogId { get; set; }

        public JObject Scheduler { get; set; }
    }

    public class SystemMailExecuteContext
    {
        public JObject Settings { get; set; }

        public string MailId { get; set; }
    }

    public class SystemMailExecuteProcessResult
    {
        public string MailId { get; set; }

        public string To { get; set; }

        public long MailLogId { get; set; }
    }

    /// <summary>
    /// Error codes the process can report; Send maps every provider exception onto one of these
    /// two.
    /// </summary>
    public class SystemMailExecuteErrors
    {
        [Description("Почта контура не настроена (env группы Mail)")]
        public const string MailNotConfigured = "MailNotConfigured";

        [Description("Провайдер не принял письмо")]
        public const string MailSendFailed = "MailSendFailed";
    }

    [Process("System.Mail.Execute")]
    public class SystemMailExecute : BaseTypedProcess<SystemMailExecuteInitObject, SystemMailExecuteContext, SystemMailExecuteProcessResult>, IProcessScript
    {
        public SystemMailExecute(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "system";


        public StartDefinition Start()
        {
            var definition = new StartDefinition("Start");
            definition.GetNextStage = () => SettingsGet;
            return definition;
        }

        public EndDefinition Failed()
        {
            var definition = new EndDefinition("Failed");
            definition.GetData = stage => FailedResult(Error);
            return definition;
        }

        public EndDefinition Success()
        {
            var definition = new EndDefinition("Success");
            definition.GetData = stage => SuccessResult(
                new SystemMailExecuteProcessResult
                {
                    MailId = Context.MailId,
                    To = InitObject.To,
                    MailLogId = InitObject.MailLogId
                });
            return definition;
        }


        public CRUDQuery<EnvironmentValueEntity> SettingsGet()
        {
            var definition = new CRUDQuery<EnvironmentValueEntity>("Читаем настройки почты");
            definition.GetData = stage => new CRUDQueryRequest
            {
                Filter = (FilterNode)QB.Filter("And"
                    , QB.Condition("string", "Group", "Equal", "Mail")
                )
            };
            // Settings is rebuilt from scratch; if two values share a Name the later one
            // overwrites the earlier, and an empty query result leaves an empty JObject for Send.
            definition.GetNextStage = result =>
            {
                Context.Settings = new JObject();

                foreach (var model in result.Models)
                {
                    Context.Settings[model.Name] = model.Value;
                }

                return () => Send;
            };
            return definition;
        }

        public TransformDefinition Send()
        {
            var definition = new TransformDefinition("Отправляем письмо провайдеру");
            definition.GetNextStageAsync = async () =>
            {
                try
                {
                    Context.MailId = await MailHelper.SendAsync(Context.Settings, InitObject.To, InitObject.Subject, InitObject.Html, InitObject.Text);
                }
                catch (Exception e)
                {
                    // Текст ошибки провайдера приходит как "Код: текст".
                    var separator = e.Message.IndexOf(':');
                    // Worked example: the message "MailNotConfigured: host missing" has its colon
                    // at index 17, so the code is MailNotConfigured and the text is "host
                    // missing". A message without a colon, or starting with one (index 0), keeps
                    // MailSendFailed and the whole message.
                    var errorCode = separator > 0 ? e.Message.Substring(0, separator) : SystemMailExecuteErrors.MailSendFailed;
                    var errorMessage = separator > 0 ? e.Message.Substring(separator + 1).Trim() : e.Message;

                    // Any parsed code other than MailNotConfigured is collapsed to MailSendFailed,
                    // so "Timeout: no reply" is reported as MailSendFailed with the text "no
                    // reply", and the provider's own code is dropped.
                    if (errorCode == SystemMailExecuteErrors.MailNotConfigured)
                    {
                        Error = SALError.Create(SystemMailExecuteErrors.MailNotConfigured, errorMessage);
                    }
                    else
                    {
                        Error = SALError.Create(SystemMailExecuteErrors.MailSendFailed, errorMessage);
                    }

                    return () => Failed;
                }

                // Reached only when SendAsync returned without throwing, with Context.MailId set
                // for Success.
                return () => Success;
            };
            return definition;
        }
    }
}
