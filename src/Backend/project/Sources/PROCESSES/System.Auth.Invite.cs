/*
 * Runs the invitation process in two stages. First the Auth.Invite.Create command is called with
 * the email, name, roles and a lifetime in hours. The returned invite is kept in Context, along
 * with a registration link built from RegisterUrl and the returned Token. Next the mail-send
 * subprocess sends the auth.invite template and waits for it. Success reports the invite Id,
 * Email, ExpiresAt, link and mail id. A failure in either stage ends in Failed.
 */
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
namespace ELTATIX.Sources.PROCESS;

[Process("System.Auth.Invite")]
public class SystemAuthInvite : BaseTypedProcess<SystemAuthInviteInitObject, SystemAuthInviteContext, SystemAuthInviteProcessResult>, IProcessScript
{
    #region Constructors

    public SystemAuthInvite(JToken initObject, JObject session)
        : base(initObject, session)
    {
    }

    #endregion

    #region Properties

    public override string Layer => "system";

    #endregion

    #region Definitions

    public StartDefinition Start()
    {
        return new StartDefinition("Start")
        {
            GetNextStage = () => InviteCreate
        };
    }

    public EndDefinition Failed()
    {
        return new EndDefinition("Failed")
        {
            GetData = stage => FailedResult(Error)
        };
    }

    public EndDefinition Success()
    {
        return new EndDefinition("Success")
        {
            GetData = stage => SuccessResult(new SystemAuthInviteProcessResult
            {
                Id = (long)Context.Invite["Id"]!,
                Email = (string)Context.Invite["Email"]!,
                ExpiresAt = (DateTime?)Context.Invite["ExpiresAt"],
                Url = Context.Url,
                MailId = Context.MailId
            })
        };
    }

    public CommandDefinition InviteCreate()
    {
        return new CommandDefinition("Выдаём приглашение", "Auth.Invite.Create")
        {
            GetData = stage => new
            {
                Email = InitObject.Email,
                Name = InitObject.Name,
                Roles = InitObject.Roles,
                TtlHours = InitObject.TtlHours > 0 ? InitObject.TtlHours : 24
            },
            GetNextStage = () =>
            {
                // Context.Invite and Context.Url must be set here, before any later stage runs,
                // because MailSend and Success both read them.
                Context.Invite = Result.ToObject<JObject>()!;
                // The token travels as a query parameter, so RegisterUrl "/register" and Token
                // "abc" give "/register?token=abc".
                Context.Url = $"{InitObject.RegisterUrl}?token={(string)Result["Token"]}";
                return MailSend;
            },
            GetNextErrorStage = () => Failed
        };
    }

    public SubDefinition<SystemCommonMailSendInitObject, SystemCommonMailSendProcessResult> MailSend()
    {
        return new SubDefinition<SystemCommonMailSendInitObject, SystemCommonMailSendProcessResult>("Отправляем письмо")
        {
            GetData = stage => new SystemCommonMailSendInitObject
            {
                To = InitObject.Email,
                Template = "auth.invite",
                Data = JObject.FromObject(new
                {
                    Name = string.IsNullOrEmpty(InitObject.Name) ? "Здравствуйте" : $"Здравствуйте, {InitObject.Name}",
                    Link = Context.Url,
                    ExpiresAt = (DateTime)Context.Invite["ExpiresAt"]!
                }),
                Wait = true
            },
            GetNextStage = result =>
            {
                Context.MailId = result.MailId;
                return Success;
            },
            GetNextErrorStage = () =>
            {
                // The invite already exists at this point, so the new error keeps the link. The
                // old Error is read before it is overwritten, which puts its code and message
                // inside the MailNotSent text.
                Error = SALError.Create("MailNotSent", $"Приглашение выдано, но письмо не отправлено ({Error.Code}: {Error.Message}). Ссылка: {Context.Url}");
                return Failed;
            }
        };
    }

    /// <summary>
    /// These explicit interface members pass each call straight to the base class.
    /// </summary>
    JObject IProcessScript.GetContext() => GetContext();
    JObject IProcessScript.GetSession() => GetSession();
    void IProcessScript.Clear() => Clear();
    void IProcessScript.SetResult(StageResult result) => SetResult(result);
    void IProcessScript.SetContext(JObject context) => SetContext(context);
    void IProcessScript.SetSession(JObject session) => SetSession(session);

    #endregion
}
