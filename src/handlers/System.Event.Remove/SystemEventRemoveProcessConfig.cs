/*
 * Declares the Execute-type System.Event.Remove command and binds it to a handler deriving from
 * BaseFrontHandlerExecute. The command deletes an event by name and reports whether its record and
 * its catalog draft were each deleted.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.SystemEventRemove;

public static class SystemEventRemoveProcessConfig
{
    /// <summary>
    /// Unlike most sibling configs, this one leaves SaveCompleted unset, so it keeps the
    /// FrontProcessConfig default.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "System.Event.Remove",
        HandlerType = "Execute",
        ProcessName = "System.Event.Remove",
        SaveManual = true,
        CommandDto = [new() { Name = "Name", Type = "string" }],
        ResultDto =
        [
            new() { Name = "Name", Type = "string" },
            new() { Name = "RecordDeleted", Type = "bool" },
            new() { Name = "CatalogDraftDeleted", Type = "bool" }
        ],
        ErrorsDto =
        [
            new()
            {
                // The declared errors say a committed event must be removed from the Artifacts
                // section instead. They also say processes subscribed to the event or publishing
                // it must be detached first.
                Code = "EventCommitted",
                Description = "Событие закоммичено в git — удаляется в разделе «Артефакты»"
            },
            new()
            {
                Code = "EventHasSubscriptions",
                Description = "Событие будит процессы — сначала отпишите их"
            },
            new()
            {
                Code = "EventHasPublishers",
                Description = "Событие публикуют процессы — сначала уберите стадию события"
            },
            new()
            {
                Code = "EventNotFound",
                Description = "События нет — удалять нечего"
            }
        ]
    };
}

[Command("System.Event.Remove", Exposure.FrontExecute)]
public class SystemEventRemoveFrontHandlerExecute(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerExecute(scope, SystemEventRemoveProcessConfig.Value);
