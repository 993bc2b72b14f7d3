/*
 * Declares the Execute-type System.Auth.Invite command and binds it to a handler deriving from
 * BaseFrontHandlerExecute. The command issues an invitation from an email, a name, a role array, a
 * lifetime in hours and a registration URL. The result carries the invitation id, email, an
 * optional expiry, a link and a mail id.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.SystemAuthInvite;

public static class SystemAuthInviteProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "System.Auth.Invite",
        HandlerType = "Execute",
        ProcessName = "System.Auth.Invite",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new() { Name = "Email", Type = "string" },
            new() { Name = "Name", Type = "string" },
            new() { Name = "Roles", Type = "JArray" },
            new() { Name = "TtlHours", Type = "long" },
            new() { Name = "RegisterUrl", Type = "string" }
        ],
        ResultDto =
        [
            new() { Name = "Id", Type = "long" },
            new() { Name = "Email", Type = "string" },
            new() { Name = "ExpiresAt", Type = "DateTime?" },
            new() { Name = "Url", Type = "string" },
            new() { Name = "MailId", Type = "string" }
        ],
        ErrorsDto =
        [
            new()
            {
                // MailNotSent is a partial failure. Its message says the invitation was issued but
                // the letter was not sent, and that the link is in the error text.
                Code = "MailNotSent",
                Description = "Приглашение выдано, письмо не отправлено — ссылка в тексте ошибки"
            }
        ]
    };
}

[Command("System.Auth.Invite", Exposure.FrontExecute)]
public class SystemAuthInviteFrontHandlerExecute(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerExecute(scope,
        SystemAuthInviteProcessConfig.Value);
