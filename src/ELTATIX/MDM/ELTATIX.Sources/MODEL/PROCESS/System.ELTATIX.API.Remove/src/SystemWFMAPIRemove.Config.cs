/*
 * Static settings for System.WFM.API.Remove. It takes a MethodName and reports whether the
 * method's FPH draft and its record were deleted, along with its catalog, its roles, and which
 * drafts were kept or dropped. The error list has four codes: a method already committed to git,
 * which has to be removed through System.Artifact.Delete with a commit; a role or permission
 * catalog that fails the artifact check on save; and a missing method.
 */
#nullable enable

using System;
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.SystemWFMAPIRemove
{
    public static class SystemWFMAPIRemoveProcessConfig
    {
        /// <summary>
        /// Value is static readonly and shared by every handler instance built from it.
        /// </summary>
        public static readonly FrontProcessConfig Value = new()
        {
            Method = "System.WFM.API.Remove",
            HandlerType = "Execute",
            ProcessName = "System.WFM.API.Remove",
            SaveManual = true,
            SaveCompleted = true,

            CommandDto =
            [
                new() { Name = "MethodName", Type = "string" },
            ],
            ResultDto =
            [
                new() { Name = "Method", Type = "string" },
                new() { Name = "FphDraftDeleted", Type = "bool" },
                new() { Name = "RecordDeleted", Type = "bool" },
                new() { Name = "Catalog", Type = "string" },
                new() { Name = "Roles", Type = "JArray" },
                new() { Name = "Drafts", Type = "JArray" },
                new() { Name = "DraftsDropped", Type = "JArray" },
            ],
            ErrorsDto =
            [
                new() { Code = "ApiCommitted", Description = "API закоммичен в git — снимается через System.Artifact.Delete с коммитом" },
                new() { Code = "RoleUpsertFailed", Description = "Роль не сохранилась — проверка артефакта отказала" },
                new() { Code = "CatalogUpsertFailed", Description = "Каталог прав не сохранился — проверка артефакта отказала" },
                new() { Code = "MethodNotFound", Description = "Метода нет — удалять нечего" },
            ],
        };
    }
}
