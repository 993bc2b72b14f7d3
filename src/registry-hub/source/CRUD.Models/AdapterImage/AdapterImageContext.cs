/*
 * Entity Framework context for AdapterImageEntity on PostgreSQL. It can take ready-made options or
 * a raw connection string. The string form turns on Npgsql and lower-case naming itself, and
 * AdapterImageRepository.CreateContext uses that form. Column and index details come from
 * AdapterImageEntityConfiguration, which is applied when the model is built.
 */
using CRUD.Models;
using CRUD.Models.AdapterImage;
using Microsoft.EntityFrameworkCore;

namespace CRUD.Models.AdapterImage;

public class AdapterImageContext : DbContext
{
    public DbSet<AdapterImageEntity> AdapterImageCollection { get; set; }

    public AdapterImageContext(DbContextOptions<AdapterImageContext> options) : base(options)
    {
    }

    /// <summary>
    /// With lower-case naming, names that are not set explicitly fold without separators, so
    /// VersionLine becomes versionline and CreatedAt becomes createdat.
    /// </summary>
    public AdapterImageContext(string connection) : base(new DbContextOptionsBuilder<AdapterImageContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
    {
    }

    /// <summary>
    /// Because the Required convention is removed, the [Required] attributes on the entity no
    /// longer make EF treat those properties as required.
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
        modelBuilder.ApplyConfiguration(new AdapterImageEntityConfiguration());  
    }
}
