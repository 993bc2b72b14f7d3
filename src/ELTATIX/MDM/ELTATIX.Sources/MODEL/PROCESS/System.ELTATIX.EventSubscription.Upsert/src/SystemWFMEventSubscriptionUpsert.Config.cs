/*
 * Static settings for System.WFM.EventSubscription.Upsert. It takes an event name and an array of
 * subscriptions, and reports which subscriptions for that event were added, updated or removed,
 * plus the drafts kept and dropped. Its errors cover a process subscribed to the event twice, a
 * subscription already committed to git, a subscription that fails the worker's event or
 * body-condition check, a failed artifact build, and an unknown process.
 */
#nullable enable

using System;
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.SystemWFMEventSubscriptionUpsert
{
    public static class SystemWFMEventSubscriptionUpsertProcessConfig
    {
        /// <summary>
        /// Only SaveManual is set here, so SaveCompleted keeps the FrontProcessConfig default.
        /// </summary>
        public static readonly FrontProcessConfig Value = new()
        {
            Method = "System.WFM.EventSubscription.Upsert",
            HandlerType = "Execute",
            ProcessName = "System.WFM.EventSubscription.Upsert",
            SaveManual = true,

            CommandDto =
            [
                new() { Name = "Event", Type = "string" },
                new() { Name = "Subscriptions", Type = "JArray" },
            ],
            ResultDto =
            [
                new() { Name = "Event", Type = "string" },
                new() { Name = "Added", Type = "JArray" },
                new() { Name = "Updated", Type = "JArray" },
                new() { Name = "Removed", Type = "JArray" },
                new() { Name = "Drafts", Type = "JArray" },
                new() { Name = "DraftsDropped", Type = "JArray" },
            ],
            ErrorsDto =
            [
                new() { Code = "DuplicateSubscription", Description = "Процесс подписан на событие дважды" },
                new() { Code = "SubscriptionCommitted", Description = "Подписка закоммичена в git — удаляется в разделе «Артефакты»" },
                new() { Code = "SubscriptionInvalid", Description = "Подписка не проходит проверку работника (событие, условие по телу)" },
                new() { Code = "SubscriptionUpsertFailed", Description = "Подписка не собралась — проверка артефакта отказала" },
                new() { Code = "ProcessNotFound", Description = "Процесса нет среди артефактов WFM/PROCESS" },
            ],
        };
    }
}
