/*
 * Declares the Async-type Hub.Tasks.Images.Deploy command and binds it to a handler deriving from
 * BaseFrontHandlerAsync. The command names a task, a contour, an image and its version, and
 * returns an operation id with the contour name. The declared errors cover a missing task or
 * contour, a sealed contour that only a release may deploy to, and a task that is not yet in work.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubTasksImagesDeploy;

public static class HubTasksImagesDeployProcessConfig
{
    /// <summary>
    /// The result field Contour is a string, even though the command takes the contour as a long
    /// ContourId.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "Hub.Tasks.Images.Deploy",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.Images.Deploy",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new() { Name = "IssueId", Type = "long" },
            new() { Name = "ContourId", Type = "long" },
            new() { Name = "Image", Type = "string" },
            new() { Name = "Version", Type = "string" }
        ],
        ResultDto =
        [
            new() { Name = "OperationId", Type = "long" },
            new() { Name = "Contour", Type = "string" }
        ],
        ErrorsDto =
        [
            new() { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
            new() { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" },
            new()
            {
                Code = "ContourSealed",
                Description = "Контур sealed — образы на него ставит только релиз"
            },
            new()
            {
                Code = "TaskNotStarted",
                Description = "Задача ещё не в работе — выкатывать нечего"
            }
        ]
    };
}

[Command("Hub.Tasks.Images.Deploy", Exposure.FrontExecute)]
public class HubTasksImagesDeployFrontHandlerAsync(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerAsync(scope,
        HubTasksImagesDeployProcessConfig.Value);
