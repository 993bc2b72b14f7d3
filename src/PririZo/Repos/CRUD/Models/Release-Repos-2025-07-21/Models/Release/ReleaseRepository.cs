/*
 * Binds ReleaseEntity and ReleaseConfig.Value to BaseCRUDDapperSimpleRepository. Npgsql
 * connections and ReleaseContext instances are both built from one stored connection string.
 */
using Npgsql;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using CRUD.Core.Settings;
using Microsoft.EntityFrameworkCore;
using ProcessHandler.Core;
using SAL.Abstractions;

namespace CRUD.Models.Release;

public class ReleaseRepository(string connection) : BaseCRUDDapperSimpleRepository<ReleaseEntity, long>(ReleaseConfig.Value)
{
    private readonly string _connection = connection.WithErrorDetail();

    public override NpgsqlConnection CreateConnection()
    {
        return new NpgsqlConnection(_connection);
    }

    public override DbContext CreateContext()
    {
        // Returns a new context on each call, built through the string constructor.
        return new ReleaseContext(_connection);
    }
}
