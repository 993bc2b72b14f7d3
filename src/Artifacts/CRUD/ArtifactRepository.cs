/*
 * Converts between JSON objects and ArtifactEntity records for a repository whose generic create,
 * update and read flow lives in BaseCRUDDapperSimpleRepository. Each entity property is stored
 * under a JSON key of the same name, except Id, which uses "type_name". CreateEntity builds a new
 * entity from a model, UpdateEntity and UpdateEntities copy only the keys a model carries onto
 * existing entities, and ToModel turns an entity back into JSON, optionally limited to chosen
 * keys. One connection string serves both the Npgsql connections and the EF context.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Npgsql;
using SAL.CRUD.Core.Implementations;
using System;
using System.Linq;
using System.Linq.Expressions;



namespace CRUD.Artifact
{
    public class ArtifactRepository : BaseCRUDDapperSimpleRepository<ArtifactEntity, string>
    {
        /// <summary>
        /// Kept so that CreateConnection and CreateContext each build a new object on the same
        /// database.
        /// </summary>
        private readonly string _connection;
        public ArtifactRepository(string connection) : base(ArtifactConfig.Value)
        {
            _connection = connection;
        }


        /// <summary>
        /// Each call returns a new, unopened connection, which the caller owns and must dispose.
        /// </summary>
        public override NpgsqlConnection CreateConnection()
        {
            return new NpgsqlConnection(_connection);
        }


        /// <summary>
        /// Uses the same connection string as CreateConnection, so Dapper and EF work against one
        /// database.
        /// </summary>
        public override DbContext CreateContext()
        {
            return new ArtifactContext(_connection);
        }

/// <summary>
/// Reads every known key, so keys missing from the model are not skipped, as they are in
/// UpdateEntity.
/// </summary>
protected override ArtifactEntity CreateEntity(JObject model)
{
    return new ArtifactEntity
    {
        Id = model.Value<string>("type_name"),
        Project = model.Value<string>("Project"),
        Category = model.Value<string>("Category"),
        Branch = model.Value<string>("Branch"),
        Origin = model.Value<string>("Origin"),
        Source_Code = model.Value<string>("Source_Code"),
      Content_Sha256 = model.Value<string>("Content_Sha256"),
Compile_Errors = model.Value<JArray>("Compile_Errors"),
Modify_Timestamp = model.Value<DateTime>("Modify_Timestamp"),
Source_Data = model.Value<JObject>("Source_Data"),
Logical_Dependencies = model.Value<JObject>("Logical_Dependencies"),
        Layer = model.Value<string>("Layer")
    };
}
/// <summary>
/// Partial update: a property changes only when its key is present, so a model such as
/// {"type_name":"A","Layer":"x"} changes Id and Layer and leaves the rest alone.
/// </summary>
protected override ArtifactEntity UpdateEntity(JObject model, ArtifactEntity entity)
{
    // Unlike the other properties, Id is reassigned even when the model has no "type_name" key.
    entity.Id = model.Value<string>("type_name");
    if (model.ContainsKey("Project"))
    {
        entity.Project = model.Value<string>("Project");
    }
    if (model.ContainsKey("Category"))
    {
        entity.Category = model.Value<string>("Category");
    }
    if (model.ContainsKey("Branch"))
    {
        entity.Branch = model.Value<string>("Branch");
    }
    if (model.ContainsKey("Origin"))
    {
        entity.Origin = model.Value<string>("Origin");
    }
    if (model.ContainsKey("Source_Code"))
    {
        entity.Source_Code = model.Value<string>("Source_Code");
    }
    if (model.ContainsKey("Content_Sha256"))
    {
        entity.Content_Sha256 = model.Value<string>("Content_Sha256");
    }
    if (model.ContainsKey("Compile_Errors"))
    {
      entity.Compile_Errors = model.Value<JArray>("Compile_Errors");
    }
    if (model.ContainsKey("Modify_Timestamp"))
    {
      entity.Modify_Timestamp = model.Value<DateTime>("Modify_Timestamp");
    }
    if (model.ContainsKey("Source_Data"))
    {
      entity.Source_Data = model.Value<JObject>("Source_Data");
    }
    if (model.ContainsKey("Logical_Dependencies"))
    {
      entity.Logical_Dependencies = model.Value<JObject>("Logical_Dependencies");
    }
    if (model.ContainsKey("Layer"))
    {
        entity.Layer = model.Value<string>("Layer");
    }
    return entity;
}
/// <summary>
/// Updates the given entities in place and returns the same array; models that match no entity are
/// ignored.
/// </summary>
protected override ArtifactEntity[] UpdateEntities(JObject[] models, ArtifactEntity[] entities)
{
    foreach (var entity in entities)
    {
        // Matches on "type_name" against Id; if two models share a type_name, only the first is
        // applied.
        var model = models.FirstOrDefault(x => x.Value<string>("type_name") == entity.Id);
        UpdateEntity(model, entity);
    }
    return entities;
}

/// <summary>
/// A null returnProperties means every key is written; otherwise only the listed names are, e.g.
/// ["type_name","Layer"] yields an object with just those two keys.
/// </summary>
protected override JObject ToModel(ArtifactEntity entity, string[] returnProperties)
{
    var model = new JObject();
    // The entity's Id is selected by asking for "type_name", not "Id".
    if ((returnProperties == null || returnProperties.Contains("type_name")))
    {
        model["type_name"] = entity.Id;
    }
    if ((returnProperties == null || returnProperties.Contains("Project")))
    {
        model["Project"] = entity.Project;
    }
    if ((returnProperties == null || returnProperties.Contains("Category")))
    {
        model["Category"] = entity.Category;
    }
    if ((returnProperties == null || returnProperties.Contains("Branch")))
    {
        model["Branch"] = entity.Branch;
    }
    if ((returnProperties == null || returnProperties.Contains("Origin")))
    {
        model["Origin"] = entity.Origin;
    }
    if ((returnProperties == null || returnProperties.Contains("Source_Code")))
    {
        model["Source_Code"] = entity.Source_Code;
    }
    if ((returnProperties == null || returnProperties.Contains("Content_Sha256")))
    {
        model["Content_Sha256"] = entity.Content_Sha256;
    }
    if ((returnProperties == null || returnProperties.Contains("Compile_Errors")))
    {
      model["Compile_Errors"] = entity.Compile_Errors;
    }
    if ((returnProperties == null || returnProperties.Contains("Modify_Timestamp")))
    {
      model["Modify_Timestamp"] = entity.Modify_Timestamp;
    }
    if ((returnProperties == null || returnProperties.Contains("Source_Data")))
    {
      model["Source_Data"] = entity.Source_Data;
    }
    if ((returnProperties == null || returnProperties.Contains("Logical_Dependencies")))
    {
      model["Logical_Dependencies"] = entity.Logical_Dependencies;
    }
    if ((returnProperties == null || returnProperties.Contains("Layer")))
    {
        model["Layer"] = entity.Layer;
    }
    return model;
}


    }
}
