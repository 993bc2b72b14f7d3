/*
 * Configures the asynchronous certificate issue for one contour. A ContourId goes in, and an
 * OperationId and LogName come back.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersProjectsContoursCert;

public static class HubServersProjectsContoursCertProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Projects.Contours.Cert",
        Method = "Hub.Servers.Projects.Contours.Cert",
        HandlerType = "Async",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new PropertyConfig { Name = "ContourId", Type = "long" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "OperationId", Type = "long" },
            new PropertyConfig { Name = "LogName", Type = "string" }
        ],
        ErrorsDto =
        [
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" },
            new ErrorConfig { Code = "CertIssueFailed", Description = "Сертификат не выпущен (DNS Beget или Let's Encrypt) — контур работает на прежнем, повтор кнопкой Certificate" }
        ]
    };
}
