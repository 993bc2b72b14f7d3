/*
 * Repository for AdapterRepositoryEntity with a long key, built on BaseCRUDDapperSimpleRepository
 * and configured from AdapterRepositoryConfig.Value. The connection string passes through
 * WithErrorDetail once and is then reused to create a new Npgsql connection or
 * AdapterRepositoryContext on each call.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CRUD.Models.AdapterRepository 
{
	public class AdapterRepositoryRepository : BaseCRUDDapperSimpleRepository<AdapterRepositoryEntity, long>
	{
		private readonly string _connection;
		
		public AdapterRepositoryRepository(string connection) : base(AdapterRepositoryConfig.Value)
		{
			_connection = connection.WithErrorDetail();
		}

		public override NpgsqlConnection CreateConnection()
		{
			return new NpgsqlConnection(_connection);
		}

		public override DbContext CreateContext()
		{
			return new AdapterRepositoryContext(_connection);
		}
	}
}
