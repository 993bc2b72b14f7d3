/*
 * Repository for AdapterImageEntity with a long key, built on BaseCRUDDapperSimpleRepository and
 * configured by AdapterImageConfig.Value. It keeps one connection string, passed through
 * WithErrorDetail, and builds a new Npgsql connection or AdapterImageContext from it on each call.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CRUD.Models.AdapterImage 
{
	public class AdapterImageRepository : BaseCRUDDapperSimpleRepository<AdapterImageEntity, long>
	{
		private readonly string _connection;
		
		public AdapterImageRepository(string connection) : base(AdapterImageConfig.Value)
		{
			_connection = connection.WithErrorDetail();
		}

		public override NpgsqlConnection CreateConnection()
		{
			return new NpgsqlConnection(_connection);
		}

		public override DbContext CreateContext()
		{
			return new AdapterImageContext(_connection);
		}
	}
}
