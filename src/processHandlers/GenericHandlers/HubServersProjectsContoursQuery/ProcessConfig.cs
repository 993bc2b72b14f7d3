/*
 * Configures listing the contours of one server and project pair as a ContourEntity array. Neither
 * id is flagged IsRequired, and no errors are declared.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersProjectsContoursQuery;

public static class HubServersProjectsContoursQueryProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Projects.Contours.Query",
        Method = "Hub.Servers.Projects.Contours.Query",
        HandlerType = "Execute",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new PropertyConfig { Name = "ServerId", Type = "long" },
            new PropertyConfig { Name = "ProjectId", Type = "long" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "Contours", Type = "ContourEntity[]" }
        ]
    };
}
