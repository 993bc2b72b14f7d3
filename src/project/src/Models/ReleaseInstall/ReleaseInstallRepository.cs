/*
 * Repository for release installs, built on the Dapper base class with ReleaseInstallConfig. It
 * hands out raw Npgsql connections and EF contexts that both use one stored connection string.
 */
namespace CRUD.Models.ReleaseInstall
{
    using CRUD.Core.Definitions;
    using CRUD.Core.Implementations;
    using Microsoft.EntityFrameworkCore;
    using Npgsql;

    public class ReleaseInstallRepository : BaseCRUDDapperSimpleRepository<ReleaseInstallEntity, long>
    {
        private readonly string _connection;

        public ReleaseInstallRepository(string connection) : base(ReleaseInstallConfig.Value)
        {
            // The connection string is adjusted once here, so every connection and context created
            // later uses the same adjusted value.
            _connection = connection.WithErrorDetail();
        }

        public override NpgsqlConnection CreateConnection() => new(_connection);

        public override DbContext CreateContext() => new ReleaseInstallContext(_connection);
    }
}
