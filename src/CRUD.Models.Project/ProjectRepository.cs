/*
 * Binds the project model to PostgreSQL: the base repository gets ProjectConfig.Value, and both
 * factories use the stored connection string.
 */
using System.Linq.Expressions;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

using CRUD.Models.Project;

namespace  CRUD.Models.Project
{

	public class ProjectRepository : BaseCRUDDapperSimpleRepository<ProjectEntity, long>
	{
	    private readonly string _connection;

	    public ProjectRepository(string connection) : base(ProjectConfig.Value)
	    {
	        _connection = connection.WithErrorDetail();
	    }

	    public override NpgsqlConnection CreateConnection()
	    {
	        return new NpgsqlConnection(_connection);
	    }

	    /// <summary>
	    /// Each call builds a fresh ProjectContext from the stored string, so no context is shared
	    /// between calls here.
	    /// </summary>
	    public override DbContext CreateContext()
        {
            return new ProjectContext(_connection);
        }
    }
}
