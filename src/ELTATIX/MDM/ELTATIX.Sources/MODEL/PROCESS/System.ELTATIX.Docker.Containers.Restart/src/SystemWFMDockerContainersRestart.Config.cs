/*
 * Static settings for System.WFM.Docker.Containers.Restart. The command takes a single
 * ContainerName string, and no ResultDto or ErrorsDto is set here.
 */
#nullable enable

using System;
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.SystemWFMDockerContainersRestart
{
    public static class SystemWFMDockerContainersRestartProcessConfig
    {
        public static readonly FrontProcessConfig Value = new()
        {
            Method = "System.WFM.Docker.Containers.Restart",
            HandlerType = "Execute",
            ProcessName = "System.WFM.Docker.Containers.Restart",
            SaveManual = true,
            SaveCompleted = true,

            CommandDto =
            [
                new() { Name = "ContainerName", Type = "string" },
            ],
        };
    }
}
