/*
 * Configures the asynchronous removal of a contour by ContourId. It returns an OperationId and
 * LogName, with ContourNotFound as the only declared error.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersProjectsContoursRemove;

public static class HubServersProjectsContoursRemoveProcessConfig
{
    /// <summary>
    /// The OperationId output has the same name and type as the input of
    /// Hub.Servers.Operations.GetLog.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Projects.Contours.Remove",
        Method = "Hub.Servers.Projects.Contours.Remove",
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
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" }
        ]
    };
}
