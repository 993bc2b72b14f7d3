/*
 * Entity Framework context for AdapterRepositoryEntity on PostgreSQL.
 * AdapterRepositoryRepository.CreateContext builds it from a connection string, which turns on
 * Npgsql and lower-case naming, while the options constructor leaves both to the caller. Mapping
 * details come from AdapterRepositoryEntityConfiguration during model building.
 */
using CRUD.Models;
using CRUD.Models.AdapterRepository;
using Microsoft.EntityFrameworkCore;

namespace CRUD.Models.AdapterRepository;

public class AdapterRepositoryContext : DbContext
{
    public DbSet<AdapterRepositoryEntity> AdapterRepositoryCollection { get; set; }

    public AdapterRepositoryContext(DbContextOptions<AdapterRepositoryContext> options) : base(options)
    {
    }

    /// <summary>
    /// Every call builds fresh options from the same two settings, so every context created from a
    /// string is configured the same way.
    /// </summary>
    public AdapterRepositoryContext(string connection) : base(new DbContextOptionsBuilder<AdapterRepositoryContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
    {
    }

    /// <summary>
    /// Dropping the Required convention means [Required] attributes on the entity no longer make
    /// properties required in the EF model.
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
        modelBuilder.ApplyConfiguration(new AdapterRepositoryEntityConfiguration());  
    }
}
