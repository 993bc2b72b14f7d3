/*
 * Entity Framework context for AdapterImageBuildEntity on PostgreSQL, built either from supplied
 * options or from a connection string. Only the string constructor sets Npgsql and lower-case
 * naming, and AdapterImageBuildRepository.CreateContext relies on that constructor.
 */
using CRUD.Models;
using CRUD.Models.AdapterImageBuild;
using Microsoft.EntityFrameworkCore;

namespace CRUD.Models.AdapterImageBuild;

public class AdapterImageBuildContext : DbContext
{
    public DbSet<AdapterImageBuildEntity> AdapterImageBuildCollection { get; set; }

    public AdapterImageBuildContext(DbContextOptions<AdapterImageBuildContext> options) : base(options)
    {
    }

    /// <summary>
    /// A context built from supplied options gets no lower-case naming unless those options add it.
    /// Through this constructor, ProcessId maps to processid.
    /// </summary>
    public AdapterImageBuildContext(string connection) : base(new DbContextOptionsBuilder<AdapterImageBuildContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
    {
    }

    /// <summary>
    /// Because the Required convention is removed, the [Required] attributes on Image and Status do
    /// not mark them required in the EF model.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        //	These ensure that strings are configured (in the datastore layer) to be text rather than VARCHAR
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
    }

   protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new AdapterImageBuildEntityConfiguration());  
    }
}
