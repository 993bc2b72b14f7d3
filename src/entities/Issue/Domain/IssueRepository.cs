/*
 * Repository for issue entities with long keys, set up from IssueConfig.Value. Its single
 * error-detail connection string backs both new Npgsql connections and new IssueContext instances.
 */
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;


namespace CRUD.Models.Issue
{
    public class IssueRepository : BaseCRUDDapperSimpleRepository<IssueEntity, long>
    {
        private readonly string _connection;

        public IssueRepository(string connection) : base(IssueConfig.Value)
        {
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        /// <summary>
        /// Each call yields a new, unopened connection owned by the caller.
        /// </summary>
        public override NpgsqlConnection CreateConnection()
        {
            return new NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            return new IssueContext(_connection);
        }
    }
}
