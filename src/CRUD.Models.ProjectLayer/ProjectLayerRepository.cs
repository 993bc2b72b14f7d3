/*
 * Binds the project layer model to PostgreSQL: the base repository gets ProjectLayerConfig.Value,
 * and both factory methods build from one stored connection string.
 */
using System.Linq.Expressions;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

using CRUD.Models.ProjectLayer;

namespace CRUD.Models.ProjectLayer
{

    public class ProjectLayerRepository : BaseCRUDDapperSimpleRepository<ProjectLayerEntity, long>
    {
	    private readonly string _connection;

	    /// <summary>
	    /// ProjectLayerConfig.Value is the model description the base works from; the connection
	    /// string passes through WithErrorDetail before being kept.
	    /// </summary>
	    public ProjectLayerRepository(string connection) : base(ProjectLayerConfig.Value)
	    {
	        _connection = connection.WithErrorDetail();
	    }

	    public override NpgsqlConnection CreateConnection()
	    {
	        return new NpgsqlConnection(_connection);
	    }

	    public override DbContext CreateContext()
        {
            return new ProjectLayerContext(_connection);
        }
    }
}
