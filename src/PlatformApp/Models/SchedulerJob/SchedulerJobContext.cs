using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace CRUD.Models.SchedulerJob;

public class SchedulerJobContext : DbContext
{
    public DbSet<SchedulerJobEntity> SchedulerJobCollection { get; set; }

    public SchedulerJobContext(DbContextOptions<SchedulerJobContext> options)
           : base(options)
    { }
    /// <summary>
    /// The repository uses this constructor. The lower-case convention maps properties to columns,
    /// so Name becomes name.
    /// </summary>
    public SchedulerJobContext(string connection)
           : base(new DbContextOptionsBuilder<SchedulerJobContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
    { }
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // With these conventions removed, the [Required] attributes on the entity do not make EF
        // columns required.
        configurationBuilder.Conventions.Remove(typeof(RequiredPropertyAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(MaxLengthAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(StringLengthAttributeConvention));
    }
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new SchedulerJobEntityConfiguration());
    }
}
