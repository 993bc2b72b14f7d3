/*
 * Static settings for System.Scheduler.Jobs.Seed. The command takes one Overwrite flag, and the
 * result holds Added, Updated and Skipped counts as long values.
 */
#nullable enable

using System;
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.SystemSchedulerJobsSeed
{
    public static class SystemSchedulerJobsSeedProcessConfig
    {
        /// <summary>
        /// This command and result shape is the same as the one System.Mail.Templates.Seed
        /// declares.
        /// </summary>
        public static readonly FrontProcessConfig Value = new()
        {
            Method = "System.Scheduler.Jobs.Seed",
            HandlerType = "Execute",
            ProcessName = "System.Scheduler.Jobs.Seed",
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
