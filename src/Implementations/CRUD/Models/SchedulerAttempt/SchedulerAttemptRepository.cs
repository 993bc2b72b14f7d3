/*
 * Binds scheduler attempt access to one connection string. CreateConnection gives a fresh
 * NpgsqlConnection for the base class's Dapper side, CreateContext gives a
 * SchedulerAttemptContext, and SchedulerAttemptConfig drives the base repository.
 */
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CRUD.Models.SchedulerAttempt
{
    public class SchedulerAttemptRepository : BaseCRUDDapperSimpleRepository<SchedulerAttemptEntity, long>
    {
        private readonly string _connection;

        public SchedulerAttemptRepository(string connection) : base(SchedulerAttemptConfig.Value)
        {
            // The string is passed through WithErrorDetail once here, so every connection and
            // context uses the adjusted form.
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        public override NpgsqlConnection CreateConnection()
        {
            return new NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            return new SchedulerAttemptContext(_connection);
        }
    }
}
