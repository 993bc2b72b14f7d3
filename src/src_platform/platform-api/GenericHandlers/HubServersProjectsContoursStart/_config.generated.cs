/*
 * Declares the contour start command as an Execute handler: one static config and a handler class
 * that forwards it, with the lifetime scope, to its base.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubServersProjectsContoursStart;

public static class HubServersProjectsContoursStartProcessConfig
{
    /// <summary>
    /// Takes only ContourId and answers with an OperationId and a LogTail string. In shape this
    /// config matches the Stop command's exactly: same fields, save flags and error, with only the
    /// names differing.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Servers.Projects.Contours.Start",
        HandlerType = "Execute",
        ProcessName = "Hub.Servers.Projects.Contours.Start",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "ContourId", Type = "long" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "OperationId", Type = "long" },
            new PropertyConfig { Name = "LogTail", Type = "string" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" },
        },
    };
}

[Command("Hub.Servers.Projects.Contours.Start", Exposure.ClientExternalAndClientInternal)]
public class HubServersProjectsContoursStartFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersProjectsContoursStartFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursStartProcessConfig.Value) { }
}
