/*
 * Pairs ProjectRepositoryConfig with BaseCRUDDapperSimpleRepository and builds both its Npgsql
 * connections and its EF contexts from one connection string.
 */
using Npgsql;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using CRUD.Core.Settings;
using Microsoft.EntityFrameworkCore;
using ProcessHandler.Core;
using SAL.Abstractions;

namespace CRUD.Models.ProjectRepository;

public class ProjectRepositoryRepository(string connection) : BaseCRUDDapperSimpleRepository<ProjectRepositoryEntity, long>(ProjectRepositoryConfig.Value)
{
    /// <summary>
    /// WithErrorDetail runs once, here, and both factory methods below reuse its result.
    /// </summary>
    private readonly string _connection = connection.WithErrorDetail();

    public override NpgsqlConnection CreateConnection()
    {
        // Each call returns a new connection that has not been opened.
        return new NpgsqlConnection(_connection);
    }

    public override DbContext CreateContext()
    {
        return new ProjectRepositoryContext(_connection);
    }
}
