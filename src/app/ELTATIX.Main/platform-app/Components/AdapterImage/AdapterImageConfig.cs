/*
 * Defines the AdapterImage model: its schema name, eleven properties with their types, defaults
 * and constraints, and the handler set from AdapterImageModelManager. The executor and every
 * AdapterImage command handler hand this config to their validation base class.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;

using SAL.Schema;
using SAL.Schema.Filters;

namespace CRUD.Models.AdapterImage;

public class AdapterImageConfig : IModelConfig
{
    /// <summary>
    /// Value is an expression-bodied property, so each read builds a new Model and a new handler
    /// set, and changes made to one copy are not seen through another.
    /// </summary>
    public static Model Value => new Model
    {
        SchemaName = "AdapterImage",
        Properties = [new PropertyConfig { Name = "Id", Type = PropertyTypes.Int64, Unique = true }, new PropertyConfig { Name = "Name", Type = PropertyTypes.String, NotEmpty = true, Default = "", Unique = true }, new PropertyConfig { Name = "Project", Type = PropertyTypes.String, NotEmpty = true, Default = "" }, new PropertyConfig { Name = "Kind", Type = PropertyTypes.String, NotEmpty = true, Default = "" }, new PropertyConfig { Name = "VersionLine", Type = PropertyTypes.String, Default = "" }, new PropertyConfig { Name = "CurrentVersion", Type = PropertyTypes.String, Default = "" }, new PropertyConfig { Name = "Repositories", Type = "Array", Default = new object[] { } }, new PropertyConfig { Name = "AdapterTypes", Type = "Array", Default = new object[] { } }, new PropertyConfig { Name = "Description", Type = PropertyTypes.String, NotEmpty = true, Default = "" }, new PropertyConfig { Name = "CreatedAt", Type = PropertyTypes.DateTime }, new PropertyConfig { Name = "UpdatedAt", Type = PropertyTypes.DateTime }],
        Handlers = AdapterImageModelManager.Value
    };
}
