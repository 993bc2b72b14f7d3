/*
 * Binds the layer model to PostgreSQL: the base repository gets LayerConfig.Value, and both
 * factories build from the stored connection string.
 */
using System.Linq.Expressions;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

using CRUD.Models.Layer;

namespace  CRUD.Models.Layer
{

	public class LayerRepository : BaseCRUDDapperSimpleRepository<LayerEntity, long>
	{
	    private readonly string _connection;

	    public LayerRepository(string connection) : base(LayerConfig.Value)
	    {
	        _connection = connection.WithErrorDetail();
	    }

	    /// <summary>
	    /// Returns a new, unopened NpgsqlConnection on each call; nothing here keeps or disposes
	    /// it.
	    /// </summary>
	    public override NpgsqlConnection CreateConnection()
	    {
	        return new NpgsqlConnection(_connection);
	    }

	    public override DbContext CreateContext()
        {
            return new LayerContext(_connection);
        }
    }
}
