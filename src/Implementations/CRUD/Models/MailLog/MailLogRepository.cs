/*
 * Binds mail log access to one connection string. The Dapper side uses CreateConnection, EF work
 * uses the MailLogContext from CreateContext, and MailLogConfig drives the base repository.
 */
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CRUD.Models.MailLog
{
    public class MailLogRepository : BaseCRUDDapperSimpleRepository<MailLogEntity, long>
    {
        private readonly string _connection;

        public MailLogRepository(string connection) : base(MailLogConfig.Value)
        {
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        /// <summary>
        /// Each call returns a new, unopened connection over the stored string.
        /// </summary>
        public override NpgsqlConnection CreateConnection()
        {
            return new NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            return new MailLogContext(_connection);
        }
    }
}
