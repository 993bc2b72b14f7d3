/*
 * Static settings for System.Mail.Templates.Seed. The command takes one Overwrite flag, and the
 * result holds Added, Updated and Skipped counts as long values.
 */
#nullable enable

using System;
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.SystemMailTemplatesSeed
{
    public static class SystemMailTemplatesSeedProcessConfig
    {
        /// <summary>
        /// System.Scheduler.Jobs.Seed declares this same command and result shape, so both seeds
        /// report their counts alike.
        /// </summary>
        public static readonly FrontProcessConfig Value = new()
        {
            Method = "System.Mail.Templates.Seed",
            HandlerType = "Execute",
            ProcessName = "System.Mail.Templates.Seed",
            SaveManual = true,
            SaveCompleted = true,

            CommandDto =
            [
                new() { Name = "Overwrite", Type = "bool" },
            ],
            ResultDto =
            [
                new() { Name = "Added", Type = "long" },
                new() { Name = "Updated", Type = "long" },
                new() { Name = "Skipped", Type = "long" },
            ],
        };
    }
}
