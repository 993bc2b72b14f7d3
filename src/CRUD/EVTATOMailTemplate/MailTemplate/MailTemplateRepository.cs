/*
 * Supplies the base repository with PostgreSQL connections and a mail template EF context, both
 * built from one stored connection string.
 */
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CRUD.Models.MailTemplate
{
    public class MailTemplateRepository : BaseCRUDDapperSimpleRepository<MailTemplateEntity, long>
    {
        private readonly string _connection;

        public MailTemplateRepository(string connection) : base(MailTemplateConfig.Value)
        {
            // The string passes through ConnectionStrings.WithErrorDetail once, here, and is
            // reused for every connection and context.
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        public override NpgsqlConnection CreateConnection()
        {
            return new NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            return new MailTemplateContext(_connection);
        }
    }
}
