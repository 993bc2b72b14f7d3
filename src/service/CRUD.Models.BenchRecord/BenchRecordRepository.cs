/*
 * Repository for bench records on the Dapper-based simple base class. It hands out both raw Npgsql
 * connections and EF contexts, and both are built from one stored connection string.
 */
using Npgsql;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using SAL.Schema;
using System.Linq.Expressions;

namespace CRUD.Models.BenchRecord
{
    public class BenchRecordRepository : BaseCRUDDapperSimpleRepository<BenchRecordEntity, long>
    {
        private readonly string _connection;

        public BenchRecordRepository(string connection) : base(BenchRecordConfig.Value)
        {
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        /// <summary>
        /// Returns a new, unopened connection on each call.
        /// </summary>
        public override NpgsqlConnection CreateConnection()
        {
            return new NpgsqlConnection(_connection);
        }

        /// <summary>
        /// Shares the same string as CreateConnection, so Dapper and EF calls reach the same
        /// database.
        /// </summary>
        public override DbContext CreateContext()
        {
            return new BenchRecordContext(_connection);
        }
    }
}
