/*
 * Declares the Async-type Hub.Tasks.Links.Add command and binds it to a handler deriving from
 * BaseFrontHandlerAsync. The command links task FromId to task ToId with a given Kind and returns
 * the created IssueLinkEntity. The declared errors describe the linking rules. Kinds are limited
 * to part_of, depends_on and relates, and a task cannot link to itself. A pair may have only one
 * link in either direction. A part must belong to the same project, must still be open, and may
 * have only one parent. No link may close a part_of/depends_on cycle.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubTasksLinksAdd;

public static class HubTasksLinksAddProcessConfig
{
    /// <summary>
    /// Kind is a free string in the command shape; the accepted values appear only in the
    /// LinkKindUnknown message.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "Hub.Tasks.Links.Add",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.Links.Add",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new() { Name = "FromId", Type = "long" },
            new() { Name = "ToId", Type = "long" },
            new() { Name = "Kind", Type = "string" }
        ],
        ResultDto = [new() { Name = "Link", Type = "IssueLinkEntity" }],
        ErrorsDto =
        [
            new() { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
            new()
            {
                Code = "LinkKindUnknown",
                Description = "Вид связи неизвестен: допустимо part_of, depends_on, relates"
            },
            new()
            {
                Code = "LinkToSelf",
                Description = "Задача не может быть связана сама с собой"
            },
            new()
            {
                Code = "LinkExists",
                Description = "Задачи уже связаны: одна связь на пару в любую сторону"
            },
            new()
            {
                Code = "LinkProjectMismatch",
                Description = "Частью можно сделать только задачу своего проекта"
            },
            new()
            {
                Code = "LinkPartStarted",
                Description = "Частью другой задачи становится только открытая задача"
            },
            new()
            {
                Code = "LinkAlreadyPart",
                Description = "У задачи один родитель"
            },
            new()
            {
                Code = "LinkCycle",
                Description = "Связь замкнёт кольцо part_of/depends_on"
            }
        ]
    };
}

[Command("Hub.Tasks.Links.Add", Exposure.FrontExecute)]
public class HubTasksLinksAddFrontHandlerAsync(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerAsync(scope, HubTasksLinksAddProcessConfig.Value);
