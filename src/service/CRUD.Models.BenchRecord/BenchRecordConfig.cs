/*
 * Defines the settings for bench records in system.bench_record. The key is a long named Id, and
 * the repository type is "DapperSimple".
 */
using CRUD.Core.Settings;

namespace CRUD.Models.BenchRecord
{
    public static class BenchRecordConfig
    {
        /// <summary>
        /// Tag, Seq and Touched are required, while Payload and the two timestamps are optional.
        /// The ten handlers leave out the list variants, such as AddList and UpdateList, that other
        /// models expose.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig()
        {
            Name = "BenchRecord",
            Table = "system.bench_record",
            ServiceType = "BenchRecords",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Properties = new SAL.Schema.PropertyConfig[]
            {
                new SAL.Schema.PropertyConfig { Name = "Tag",        Type = "string", IsRequired = true },
                new SAL.Schema.PropertyConfig { Name = "Seq",        Type = "long",   IsRequired = true },
                new SAL.Schema.PropertyConfig { Name = "Payload",    Type = "string" },
                new SAL.Schema.PropertyConfig { Name = "Touched",    Type = "int",    IsRequired = true },
                new SAL.Schema.PropertyConfig { Name = "CreatedAt",  Type = "DateTime?" },
                new SAL.Schema.PropertyConfig { Name = "UpdatedAt",  Type = "DateTime?" }
            },
            Handlers = new string[] { "Add", "Get", "GetAll", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "Delete", "DeleteAll", "Config" }
        };
    }
}
