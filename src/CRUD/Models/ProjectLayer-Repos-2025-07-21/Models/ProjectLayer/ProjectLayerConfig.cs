/*
 * Declares the ProjectLayer model as one shared, read-only ModelConfig: its table, service type
 * name, a long key named Id, the DapperSimple type, its non-key properties and the list of handler
 * names.
 */
using SAL.Schema;
using CRUD.Core.Settings;

namespace CRUD.Models.ProjectLayer;

public static class ProjectLayerConfig
{
    public static readonly ModelConfig Value = new()
    {
        Name = "ProjectLayer",
        Table = "hub.project_layers",
        ServiceType = "ProjectLayers",
        KeyName = "Id",
        KeyType = "long",
        Type = "DapperSimple",
        Properties =
        [
            new()
            {
                // Id is not in this list because KeyName and KeyType already give the key. The
                // four entries match the non-key properties of ProjectLayerEntity, and only the
                // two ids are marked required.
                Name = "ProjectId",
                Type = "long",
                IsRequired = true
            },
            new()
            {
                Name = "LayerId",
                Type = "long",
                IsRequired = true
            },
            new()
            {
                Name = "CreatedAt",
                Type = "DateTime?"
            },
            new()
            {
                Name = "UpdatedAt",
                Type = "DateTime?"
            }        ],
        Handlers =
        [
            "Add",
            "AddList",
            "Delete",
            "DeleteAll",
            "DeleteList",
            "Get",
            "GetAll",
            "GetList",
            "QueryFilter",
            "QueryFilterFirst",
            "QueryFilterSingle",
            "Update",
            "UpdateList",
            "Config"
        ]
    };
}
