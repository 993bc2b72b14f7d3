/*
 * Gives EF Core access to project layers over PostgreSQL, built either from injected options or
 * from a connection string, and applies ProjectLayerEntityConfiguration when the model is built,
 * which sets the table, key and date conversions.
 */
using Microsoft.EntityFrameworkCore;

namespace CRUD.Models.ProjectLayer
{
    public class ProjectLayerContext : DbContext
    {
        public DbSet<ProjectLayerEntity> ProjectLayerCollection { get; set; }

        public ProjectLayerContext(DbContextOptions<ProjectLayerContext> options) : base(options)
        {
        }

        /// <summary>
        /// Options built here use Npgsql with lowercase column names, so CreatedAt maps to column
        /// createdat.
        /// </summary>
        public ProjectLayerContext(string connection) : base(new DbContextOptionsBuilder<ProjectLayerContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // With these conventions gone, required and length attributes on ProjectLayerEntity no
            // longer make columns non-nullable or length-limited in the EF model.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new ProjectLayerEntityConfiguration());
        }
    }
}
