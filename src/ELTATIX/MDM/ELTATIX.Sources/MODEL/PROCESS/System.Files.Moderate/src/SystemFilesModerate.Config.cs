/*
 * Static settings for System.Files.Moderate. FileId and Decision are required, Reason is optional,
 * and the result is the FileBindingEntity. FileArgumentsInvalid states that Decision must be
 * approve or reject. The other two codes refuse a file that is missing or deleted, or one not yet
 * uploaded, which leaves nothing to approve.
 */
#nullable enable

using System;
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.SystemFilesModerate
{
    public static class SystemFilesModerateProcessConfig
    {
        public static readonly FrontProcessConfig Value = new()
        {
            Method = "System.Files.Moderate",
            HandlerType = "Async",
            ProcessName = "System.Files.Moderate",
            SaveManual = true,
            SaveCompleted = true,

            CommandDto =
            [
                new() { Name = "FileId", Type = "string", IsRequired = true },
                new() { Name = "Decision", Type = "string", IsRequired = true },
                new() { Name = "Reason", Type = "string" },
            ],
            ResultDto =
            [
                new() { Name = "File", Type = "FileBindingEntity" },
            ],
            ErrorsDto =
            [
                new() { Code = "FileNotFound", Description = "Файла нет или он удалён" },
                new() { Code = "FileArgumentsInvalid", Description = "Решение модерации — approve или reject" },
                new() { Code = "FileNotUploaded", Description = "Файл ещё не загружен — одобрять нечего" },
            ],
        };
    }
}
