/*
 * Configures the asynchronous creation of a contour that already has a ContourId. It takes an
 * admin public key, optional sources to inherit certificates and environment from, a WithHub flag
 * and a module list. None of the inputs is flagged IsRequired.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersProjectsContoursCreate;

public static class HubServersProjectsContoursCreateProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Projects.Contours.Create",
        Method = "Hub.Servers.Projects.Contours.Create",
        HandlerType = "Async",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new PropertyConfig { Name = "ContourId", Type = "long" },
            new PropertyConfig { Name = "AdminPubKey", Type = "string" },
            new PropertyConfig { Name = "InheritCertsFrom", Type = "string" },
            new PropertyConfig { Name = "WithHub", Type = "bool" },
            new PropertyConfig { Name = "InheritEnvFrom", Type = "string" },
            new PropertyConfig { Name = "Modules", Type = "string[]" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "OperationId", Type = "long" },
            new PropertyConfig { Name = "AdminPasswordBlob", Type = "string" },
            new PropertyConfig { Name = "LogName", Type = "string" }
        ],
        ErrorsDto =
        [
            new ErrorConfig { Code = "ContourBirthInFlight", Description = "Рождение контура уже идёт — дождитесь операции" },
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" }
        ]
    };
}
