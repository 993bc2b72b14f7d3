/*
 * Entity Framework Core context for issues, built from injected options or from a bare PostgreSQL
 * connection string with lower-case naming. It removes the required and length attribute
 * conventions, then applies IssueEntityConfiguration, which carries the jsonb and timestamp
 * conversions.
 */
using Microsoft.EntityFrameworkCore;

namespace CRUD.Models.Issue
{
    public class IssueContext : DbContext
    {
        public DbSet<IssueEntity> IssueCollection { get; set; }

        public IssueContext(DbContextOptions<IssueContext> options) : base(options)
        {
        }

        /// <summary>
        /// Used by IssueRepository.CreateContext, so every repository-created context shares the
        /// same error-detail connection string.
        /// </summary>
        public IssueContext(string connection)
            : base(new DbContextOptionsBuilder<IssueContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Keeps [Required] and the AllowedValues-bearing strings on IssueEntity from turning
            // into non-nullable or length-limited columns in the EF model.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new IssueEntityConfiguration());
        }
    }
}
