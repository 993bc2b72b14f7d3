/*
 * Configures listing a contour's operations by ContourId as a ServerOperationEntity array. No
 * ErrorsDto is set, so no named error is declared for an unknown contour.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersProjectsContoursOperationsQuery;

public static class HubServersProjectsContoursOperationsQueryProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Projects.Contours.Operations.Query",
        Method = "Hub.Servers.Projects.Contours.Operations.Query",
        HandlerType = "Execute",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new PropertyConfig { Name = "ContourId", Type = "long" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "Operations", Type = "ServerOperationEntity[]" }
        ]
    };
}
