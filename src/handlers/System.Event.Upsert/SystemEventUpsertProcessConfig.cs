/*
 * Declares the Execute-type System.Event.Upsert command and binds it to a handler deriving from
 * BaseFrontHandlerExecute. The command creates or updates an event declaration from a name,
 * description, exposure, property array and layer. It returns the EventEntity and a JArray of
 * drafts.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.SystemEventUpsert;

public static class SystemEventUpsertProcessConfig
{
    /// <summary>
    /// As in System.Event.Remove, SaveCompleted is left unset here.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "System.Event.Upsert",
        HandlerType = "Execute",
        ProcessName = "System.Event.Upsert",
        SaveManual = true,
        CommandDto =
        [
            new() { Name = "Name", Type = "string" },
            new() { Name = "Description", Type = "string" },
            new() { Name = "Exposure", Type = "string" },
            new() { Name = "Properties", Type = "JArray" },
            new() { Name = "Layer", Type = "string" }
        ],
        ResultDto =
        [
            new() { Name = "Event", Type = "EventEntity" },
            new() { Name = "Drafts", Type = "JArray" }
        ],
        ErrorsDto =
        [
            new()
            {
                // EventInvalid covers a declaration that fails the catalog check.
                // EventUpsertFailed covers an event catalog that was not saved because an artifact
                // check refused it.
                Code = "EventInvalid",
                Description = "Объявление события не проходит проверку каталога"
            },
            new()
            {
                Code = "EventUpsertFailed",
                Description = "Каталог событий не сохранился — проверка артефакта отказала"
            }
        ]
    };
}

[Command("System.Event.Upsert", Exposure.FrontExecute)]
public class SystemEventUpsertFrontHandlerExecute(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerExecute(scope, SystemEventUpsertProcessConfig.Value);
