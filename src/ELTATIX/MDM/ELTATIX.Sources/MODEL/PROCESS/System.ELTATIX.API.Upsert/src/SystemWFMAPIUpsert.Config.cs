/*
 * Static settings for System.WFM.API.Upsert, which creates or updates an API method. The command
 * carries the method name, description, handler type, save flags, permission catalog, role names
 * and channels. The result returns the saved front handler entity, the catalog and permission
 * used, the roles with those added and removed, drafts and warnings. Six error codes cover: a
 * method that breaks the worker's channel or path rules; a catalog that is missing from the
 * AUTH/CATALOG artifacts or belongs to another layer; catalog or role saves rejected by the
 * artifact check; and a process missing from the WFM/PROCESS artifacts.
 */
#nullable enable

using System;
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.SystemWFMAPIUpsert
{
    public static class SystemWFMAPIUpsertProcessConfig
    {
        /// <summary>
        /// Method and ProcessName repeat the name given in the front handler's Command attribute.
        /// </summary>
        public static readonly FrontProcessConfig Value = new()
        {
            Method = "System.WFM.API.Upsert",
            HandlerType = "Execute",
            ProcessName = "System.WFM.API.Upsert",
            SaveManual = true,
            SaveCompleted = true,

            CommandDto =
            [
                new() { Name = "MethodName", Type = "string" },
                new() { Name = "Description", Type = "string" },
                new() { Name = "HandlerType", Type = "string" },
                new() { Name = "SaveCompleted", Type = "bool" },
                new() { Name = "SaveManual", Type = "bool" },
                new() { Name = "Catalog", Type = "string" },
                new() { Name = "Roles", Type = "string[]" },
                new() { Name = "Channels", Type = "JObject" },
            ],
            ResultDto =
            [
                new() { Name = "FrontHandler", Type = "FrontProcessHandlerEntity" },
                new() { Name = "Catalog", Type = "string" },
                new() { Name = "Permission", Type = "string" },
                new() { Name = "Roles", Type = "string[]" },
                new() { Name = "NewRoles", Type = "JArray" },
                new() { Name = "RemoveRoles", Type = "JArray" },
                new() { Name = "Drafts", Type = "JArray" },
                new() { Name = "Warnings", Type = "JArray" },
            ],
            ErrorsDto =
            [
                new() { Code = "MethodInvalid", Description = "Метод не проходит правила PH-работника (каналы, путь)" },
                new() { Code = "CatalogNotFound", Description = "Каталога прав нет среди артефактов AUTH/CATALOG" },
                new() { Code = "CatalogForeignLayer", Description = "Каталог прав принадлежит другому слою — право метода живёт в каталоге своего слоя" },
                new() { Code = "CatalogUpsertFailed", Description = "Каталог прав не сохранился — проверка артефакта отказала" },
                new() { Code = "RoleUpsertFailed", Description = "Роль не сохранилась — проверка артефакта отказала" },
                new() { Code = "ProcessNotFound", Description = "Процесса нет среди артефактов WFM/PROCESS" },
            ],
        };
    }
}
