/*
 * Sends an email built from a stored mail template as a chain of stages. Start leads to
 * EmailTemplatesQueryFilter, which loads the template by name. PrepareData fills the template's
 * placeholders from the init object's field values and stores the subject and body in Context.
 * DeliverySendEmail then passes them to the Delivery.SendEmail command, together with the sender,
 * recipients and attachments from the init object, and ends in Success. Stage errors and a missing
 * template end in Failed.
 */
using Newtonsoft.Json.Linq;
using System;
using SAL.API;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Registers the class under the process name System.SendEmail and runs it on the system layer.
    /// </summary>
    [Process("System.SendEmail")]
    public class SystemSendEmail : BaseTypedProcess<SystemSendEmailInitObject, SystemSendEmailContext, SystemSendEmailProcessResult>, IProcessScript
    {
        public SystemSendEmail(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer { get; } = "system";

        public StartDefinition Start()
        {
            return new StartDefinition("Start")
            {
                GetNextStage = () => EmailTemplatesQueryFilter
            };
        }

        public EndDefinition Failed()
        {
            // Returns whatever Error holds; EmailTemplatesQueryFilter sets it when no template
            // matches.
            return new EndDefinition("Failed")
            {
                GetData = (stage) => FailedResult(Error)
            };
        }

        public EndDefinition Success()
        {
            return new EndDefinition("Success")
            {
                GetData = (stage) => SuccessResult(new
                {
                })
            };
        }

        public TransformDefinition PrepareData()
        {
            return new TransformDefinition("PrepareData")
            {
                GetNextStage = () =>
                {
                    var fieldNames = InitObject.FieldNames;

                    var strSubject = (string)Context.EmailTemplate.Subject;
                    var strBody = (string)Context.EmailTemplate.Body;

                    // Only the names listed in the template's Data.FieldNames are substituted; any
                    // other entries in InitObject.FieldNames are ignored.
                    foreach (var item in (JArray)Context.EmailTemplate.Data.FieldNames)
                    {
                        // The interpolated string yields a double-brace placeholder, so for item
                        // Name the text {{Name}} is replaced by the value read under the key Name.
                        strSubject = strSubject.Replace($"{{{{{item}}}}}", fieldNames.GetValue<string>($"{item}"));
                        strBody = strBody.Replace($"{{{{{item}}}}}", fieldNames.GetValue<string>($"{item}"));
                    }

                    Context.Subject = strSubject;

                    // An HTML template fills HtmlMessage and blanks Message; a plain template
                    // fills only Message and leaves HtmlMessage unset.
                    if ((bool)Context.EmailTemplate.HtmlBody)
                    {
                        Context.HtmlMessage = strBody;
                        Context.Message = "";
                    }
                    else
                    {
                        Context.Message = strBody;
                    }

                    return DeliverySendEmail;
                }
            };
        }
        public CommandDefinition DeliverySendEmail()
        {
            return new CommandDefinition("DeliverySendEmail", "Delivery.SendEmail")
            {
                GetData = (stage) =>
                {
                    stage.NullHandling = true;

                    // Subject and bodies come from PrepareData; the sender, recipients and both
                    // attachment lists are passed straight from InitObject.
                    return new
                    {
                        Subject = Context.Subject,
                        Message = Context.Message,
                        HtmlMessage = Context.HtmlMessage,
                        FromAddress = InitObject.FromAddress,
                        AddressesTo = InitObject.AddressesTo,
                        Attachments = InitObject.Attachments,
                        S3Attachments = InitObject.S3Attachments
                    };
                },
                GetNextStage = () => Success,
                GetNextErrorStage = () => Failed
            };
        }
        
        public CRUDDefinition EmailTemplatesQueryFilter()
        {
            // Queries MailTemplate records with a filter that matches Name exactly against
            // InitObject.NameOfEmailTemplate.
            return new CRUDDefinition("EmailTemplatesQueryFilter", "MailTemplate", "QueryFilter")
            {
                GetData = (stage) => new
                {
                    Filter = Filter("And", Condition("string", "Name", "Equal", InitObject.NameOfEmailTemplate))
                },
                GetNextStage = () =>
                {
                    // Takes the first model of the query result; if Result, its Models entry or
                    // the first element is missing, the null-conditional chain yields null.
                    Context.EmailTemplate = (JObject)Result?["Models"]?.First;

                    // A missing template stops the process with a named error instead of
                    // continuing to PrepareData.
                    if ((object)Context.EmailTemplate == null)
                    {
                        Error = SalError.CreateDto("EmailTemplateError", "Email template is not found");

                        return Failed;
                    }

                    return PrepareData;
                },
                GetNextErrorStage = () => Failed
            };
        }

        /// <summary>
        /// These explicit IProcessScript members let callers reach context, session and result
        /// through the interface; each one only delegates to the base method of the same name.
        /// </summary>
        JObject IProcessScript.GetContext()
        {
            return GetContext();
        }

        JObject IProcessScript.GetSession()
        {
            return GetSession();
        }

        void IProcessScript.Clear()
        {
            Clear();
        }

        void IProcessScript.SetResult(CommonCommandResult result)
        {
            SetResult(result);
        }

        void IProcessScript.SetContext(JObject context)
        {
            SetContext(context);
        }

        void IProcessScript.SetSession(JObject session)
        {
            SetSession(session);
        }
    }
}
