/*
 * EF Core context over the front process handler table; all of its mapping comes from
 * FrontProcessHandlerEntityConfiguration.
 */
using Microsoft.EntityFrameworkCore;

namespace CRUD.FrontProcessHandler;

/// <summary>
/// DB context to CRUD "generic.front_process_handlers" table.
/// </summary>
public class FrontProcessHandlerContext : DbContext
{
    /// <summary>
    /// DbSet for "generic.front_process_handlers" table.
    /// </summary>
    public DbSet<FrontProcessHandlerEntity> FrontProcessHandlerCollection { get; set; }

    /// <summary>
    /// For options supplied from outside, such as dependency injection.
    /// </summary>
    public FrontProcessHandlerContext(DbContextOptions<FrontProcessHandlerContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// The repository uses this one: it builds PostgreSQL options from a connection string with
    /// lower-case naming.
    /// </summary>
    public FrontProcessHandlerContext(string connection)
        : base(new DbContextOptionsBuilder<FrontProcessHandlerContext>().UseNpgsql(connection)
            .UseLowerCaseNamingConvention().Options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new FrontProcessHandlerEntityConfiguration());
    }
}
