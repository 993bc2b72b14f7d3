/*
 * Repository for issue history entities with long keys, set up from IssueHistoryConfig.Value. The
 * connection string is passed through ConnectionStrings.WithErrorDetail once and then feeds both
 * raw Npgsql connections and IssueHistoryContext instances.
 */
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CRUD.Models.IssueHistory
{
    public class IssueHistoryRepository : BaseCRUDDapperSimpleRepository<IssueHistoryEntity, long>
    {
        private readonly string _connection;

        public IssueHistoryRepository(string connection) : base(IssueHistoryConfig.Value)
        {
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        /// <summary>
        /// Each call returns a new, unopened connection that the caller opens and disposes.
        /// </summary>
        public override NpgsqlConnection CreateConnection()
        {
            return new NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            return new IssueHistoryContext(_connection);
        }
    }
}
