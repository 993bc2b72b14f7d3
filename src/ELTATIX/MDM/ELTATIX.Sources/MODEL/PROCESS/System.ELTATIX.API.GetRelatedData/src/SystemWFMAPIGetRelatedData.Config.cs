/*
 * Static settings for System.WFM.API.GetRelatedData. The command takes one MethodName string. The
 * result describes that method: its roles, permission roles and catalogs, its command, result and
 * error schemas, its channels, handler type and save flags. Value is static readonly, so every
 * handler instance shares this one object. The two save flags come back typed bool?, so they may
 * be absent.
 */
#nullable enable

using System;
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.SystemWFMAPIGetRelatedData
{
    public static class SystemWFMAPIGetRelatedDataProcessConfig
    {
        public static readonly FrontProcessConfig Value = new()
        {
            Method = "System.WFM.API.GetRelatedData",
            HandlerType = "Execute",
            ProcessName = "System.WFM.API.GetRelatedData",
            SaveManual = true,
            SaveCompleted = true,

            CommandDto =
            [
                new() { Name = "MethodName", Type = "string" },
            ],
            ResultDto =
            [
                new() { Name = "Roles", Type = "JArray" },
                new() { Name = "PermissionRoles", Type = "JArray" },
                new() { Name = "Catalogs", Type = "JArray" },
                new() { Name = "Catalog", Type = "string" },
                new() { Name = "CommandDTO", Type = "JArray" },
                new() { Name = "ResultDTO", Type = "JArray" },
                new() { Name = "ErrorsDTO", Type = "JArray" },
                new() { Name = "Channels", Type = "JObject" },
                new() { Name = "HandlerType", Type = "string" },
                new() { Name = "SaveManual", Type = "bool?" },
                new() { Name = "SaveCompleted", Type = "bool?" },
            ],
        };
    }
}
