/*
 * Static settings for System.WFM.Process.GetTree. It declares no command fields. It returns the
 * catalog tree, a flat ProcessView array, and two string maps, ActionColors and LayersByType.
 */
#nullable enable

using System;
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.SystemWFMProcessGetTree
{
    public static class SystemWFMProcessGetTreeProcessConfig
    {
        public static readonly FrontProcessConfig Value = new()
        {
            Method = "System.WFM.Process.GetTree",
            HandlerType = "Execute",
            ProcessName = "System.WFM.Process.GetTree",
            SaveManual = true,
            SaveCompleted = true,

            ResultDto =
            [
                new PropertyConfig
                {
                    // Catalogs spells out its element shape inline, mirroring the Catalog class: a
                    // name, its process views, and child catalogs that nest recursively.
                    Name = "Catalogs",
                    Type = "Catalog[]",
                    Properties =
                    [
                        new() { Name = "Name", Type = "string" },
                        new() { Name = "Contents", Type = "List<ProcessView>" },
                        new() { Name = "Catalogs", Type = "List<Catalog>" },
                    ],
                },
                new() { Name = "ProcessModels", Type = "ProcessView[]" },
                new() { Name = "ActionColors", Type = "Dictionary<string, string>" },
                new() { Name = "LayersByType", Type = "Dictionary<string, string>" },
            ],
        };
    }
}
