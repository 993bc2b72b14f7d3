/*
 * Static settings for System.Files.Delete. It requires a FileId and returns the affected
 * FileBindingEntity, failing with FileNotFound when the file is absent or already deleted.
 */
#nullable enable

using System;
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.SystemFilesDelete
{
    public static class SystemFilesDeleteProcessConfig
    {
        /// <summary>
        /// HandlerType is Async, which matches the BaseFrontHandlerAsync subclass that consumes
        /// this Value.
        /// </summary>
        public static readonly FrontProcessConfig Value = new()
        {
            Method = "System.Files.Delete",
            HandlerType = "Async",
            ProcessName = "System.Files.Delete",
            SaveManual = true,
            SaveCompleted = true,

            CommandDto =
            [
                new() { Name = "FileId", Type = "string", IsRequired = true },
            ],
            ResultDto =
            [
                new() { Name = "File", Type = "FileBindingEntity" },
            ],
            ErrorsDto =
            [
                new() { Code = "FileNotFound", Description = "Файла нет или он уже удалён" },
            ],
        };
    }
}
