/*
 * EF context over CmdTesterCaseEntity, built either from injected options or from a connection
 * string wired to Npgsql with lower-case naming; column mapping comes from
 * CmdTesterCaseEntityConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace CRUD.Models.CmdTesterCase;

public class CmdTesterCaseContext : DbContext
{
    public DbSet<CmdTesterCaseEntity> CmdTesterCaseCollection { get; set; }

    public CmdTesterCaseContext(DbContextOptions<CmdTesterCaseContext> options) : base(options)
    {
    }

    public CmdTesterCaseContext(string connection) : base(new DbContextOptionsBuilder<CmdTesterCaseContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
    {
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // With these three conventions removed, the entity's [Required] and length attributes no
        // longer shape the EF model, so nullability and lengths come only from the applied
        // configuration.
        configurationBuilder.Conventions.Remove(typeof(RequiredPropertyAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(MaxLengthAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(StringLengthAttributeConvention));
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new CmdTesterCaseEntityConfiguration());
    }
}
