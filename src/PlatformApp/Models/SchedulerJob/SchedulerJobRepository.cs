using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CRUD.Models.SchedulerJob;

public class SchedulerJobRepository : BaseCRUDDapperSimpleRepository<SchedulerJobEntity, long>
{
    private readonly string _connection;

    public SchedulerJobRepository(string connection) : base(SchedulerJobConfig.Value)
    {
        // Error detail is added once here, so Dapper connections and the EF context share one
        // string.
        _connection = ConnectionStrings.WithErrorDetail(connection);
    }

    public override NpgsqlConnection CreateConnection()
    {
        return new NpgsqlConnection(_connection);
    }

    public override DbContext CreateContext()
    {
        return new SchedulerJobContext(_connection);
    }
}
