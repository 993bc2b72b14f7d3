/*
 * Dapper-style repository for command tester cases that builds every Npgsql connection and EF
 * context from one connection string, passed once through ConnectionStrings.WithErrorDetail in the
 * constructor.
 */
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CRUD.Models.CmdTesterCase;

public class CmdTesterCaseRepository : BaseCRUDDapperSimpleRepository<CmdTesterCaseEntity, long>
{
    private readonly string _connection;

    public CmdTesterCaseRepository(string connection) : base(CmdTesterCaseConfig.Value)
    {
        _connection = ConnectionStrings.WithErrorDetail(connection);
    }

    public override NpgsqlConnection CreateConnection()
    {
        return new NpgsqlConnection(_connection);
    }

    public override DbContext CreateContext()
    {
        return new CmdTesterCaseContext(_connection);
    }
}
