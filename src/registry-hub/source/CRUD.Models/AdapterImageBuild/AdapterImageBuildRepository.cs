/*
 * Repository for AdapterImageBuildEntity with a long key, built on BaseCRUDDapperSimpleRepository
 * and configured from AdapterImageBuildConfig.Value. It stores one connection string after
 * WithErrorDetail and opens a fresh Npgsql connection or AdapterImageBuildContext from it on each
 * call.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CRUD.Models.AdapterImageBuild 
{
	public class AdapterImageBuildRepository : BaseCRUDDapperSimpleRepository<AdapterImageBuildEntity, long>
	{
		private readonly string _connection;
		
		public AdapterImageBuildRepository(string connection) : base(AdapterImageBuildConfig.Value)
		{
			_connection = connection.WithErrorDetail();
		}

		public override NpgsqlConnection CreateConnection()
		{
			return new NpgsqlConnection(_connection);
		}

		public override DbContext CreateContext()
		{
			return new AdapterImageBuildContext(_connection);
		}
	}
}
