/*
 * Describes a release-install record in two parallel forms. A static ModelConfig tells the CRUD
 * layer the table, the long key named Id, the column list with required flags and allowed values,
 * and the handler names to expose. An entity class repeats that column list as properties with
 * validation attributes. Nothing ties the two together at compile time, so a column that is added,
 * renamed or given new allowed values must be changed in both places.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using CRUD.Core;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using CRUD.Core.Settings;
using SAL.Abstractions;
using ProcessHandler.Core;




namespace CRUD.Models.ReleaseInstall
{
    public static class ReleaseInstallConfig
    {
        /// <summary>
        /// One shared instance, read by reference. KeyType "long" lines up with the entity
        /// implementing IEntity&lt;long&gt;. The Status list here and the AllowedValues on the
        /// entity hold the same six strings in the same order, and ConfirmMode's two strings match
        /// in the same way.
        /// </summary>
        public static readonly CRUD.Core.Settings.ModelConfig Value = new CRUD.Core.Settings.ModelConfig
        {
            Name = "ReleaseInstall",
            Table = "hub.release_installs",
            ServiceType = "ReleaseInstalls",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Properties = new SAL.Schema.PropertyConfig[]
            {
                new SAL.Schema.PropertyConfig{ Name = "ReleaseId", Type = "long", IsRequired = true },
                new SAL.Schema.PropertyConfig{ Name = "ContourId", Type = "long", IsRequired = true },
                new SAL.Schema.PropertyConfig{ Name = "PrevReleaseId", Type = "long?" },
                new SAL.Schema.PropertyConfig{ Name = "PrevAppVersion", Type = "string" },
                new SAL.Schema.PropertyConfig{ Name = "SnapshotName", Type = "string" },
                new SAL.Schema.PropertyConfig{ Name = "Phase", Type = "int" },
                new SAL.Schema.PropertyConfig{ Name = "Status", Type = "string", IsRequired = true, Enums = new object[] { @"installing", @"phase1_done", @"installed", @"failed", @"aborted", @"rolled_back" }},
                new SAL.Schema.PropertyConfig{ Name = "ConfirmMode", Type = "string", Enums = new object[] { @"auto", @"manual" }},
                new SAL.Schema.PropertyConfig{ Name = "ConfirmedBy", Type = "string" },
                new SAL.Schema.PropertyConfig{ Name = "ConfirmedAt", Type = "DateTime?" },
                new SAL.Schema.PropertyConfig{ Name = "StartedAt", Type = "DateTime?" },
                new SAL.Schema.PropertyConfig{ Name = "FinishedAt", Type = "DateTime?" },
                new SAL.Schema.PropertyConfig{ Name = "OperationId", Type = "long?" },
                new SAL.Schema.PropertyConfig{ Name = "ProcessId", Type = "long?" },
                new SAL.Schema.PropertyConfig{ Name = "LogName", Type = "string" },
            },
            Handlers = ["Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config"]
        };
    }

    public class ReleaseInstallEntity: IEntity<long>
    {
        public long Id { get; set; }

        
        /// <summary>
        /// Required on a non-nullable long never fails: an unset ReleaseId is 0, not null, so 0
        /// passes validation; the same holds for ContourId.
        /// </summary>
        [Required]
        public long ReleaseId{ get; set; }

        
        [Required]
        public long ContourId{ get; set; }

        public long? PrevReleaseId{ get; set; }

        public string PrevAppVersion{ get; set; }

        public string SnapshotName{ get; set; }

        /// <summary>
        /// Phase is a plain int with no required flag, so an entity built without setting it
        /// carries 0.
        /// </summary>
        public int Phase{ get; set; }

        
        /// <summary>
        /// AllowedValues compares by equality, so "Installed" or "installed " fails where
        /// "installed" passes, and null or empty fails Required before that.
        /// </summary>
        [Required]        [AllowedValues(@"installing", @"phase1_done", @"installed", @"failed", @"aborted", @"rolled_back")]
        public string Status{ get; set; }

        [AllowedValues(@"auto", @"manual")]
        public string ConfirmMode{ get; set; }

        public string ConfirmedBy{ get; set; }

        public DateTime? ConfirmedAt{ get; set; }

        public DateTime? StartedAt{ get; set; }

        public DateTime? FinishedAt{ get; set; }

        public long? OperationId{ get; set; }

        public long? ProcessId{ get; set; }

        public string LogName{ get; set; }

        
    }
}
