/*
 * Static settings for System.Files.Urls. It requires an array of file ids, accepts an optional
 * Variant string and a nullable TtlMinutes, and returns an array of FileUrl items.
 */
#nullable enable

using System;
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.SystemFilesUrls
{
    public static class SystemFilesUrlsProcessConfig
    {
        public static readonly FrontProcessConfig Value = new()
        {
            Method = "System.Files.Urls",
            HandlerType = "Execute",
            ProcessName = "System.Files.Urls",
            SaveManual = true,
            SaveCompleted = true,

            CommandDto =
            [
                new() { Name = "FileIds", Type = "string[]", IsRequired = true },
                new() { Name = "Variant", Type = "string" },
                new() { Name = "TtlMinutes", Type = "int?" },
            ],
            ResultDto =
            [
                new()
                {
                    // Urls spells out its element shape inline, matching the FileUrl class: a
                    // FileId paired with its Url.
                    Name = "Urls",
                    Type = "FileUrl[]",
                    Properties =
                    [
                        new() { Name = "FileId", Type = "string" },
                        new() { Name = "Url", Type = "string" },
                    ],
                },
            ],
        };
    }
}
