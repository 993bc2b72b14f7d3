/*
 * Entity Framework Core context for the issue history table. It can be built from injected options
 * or from a bare connection string targeting PostgreSQL with lower-case naming. Before building
 * the model it removes three data-annotation conventions, then applies
 * IssueHistoryEntityConfiguration for the table and column mapping.
 */
using Microsoft.EntityFrameworkCore;

namespace CRUD.Models.IssueHistory
{
    public class IssueHistoryContext : DbContext
    {
        public DbSet<IssueHistoryEntity> IssueHistoryCollection { get; set; }

        public IssueHistoryContext(DbContextOptions<IssueHistoryContext> options) : base(options)
        {
        }

        /// <summary>
        /// Lets a repository create a context from the connection string alone, so no dependency
        /// injection is needed to get one.
        /// </summary>
        public IssueHistoryContext(string connection)
            : base(new DbContextOptionsBuilder<IssueHistoryContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // With these conventions removed, [Required] and length attributes on the entity no
            // longer make columns non-nullable or size-limited in the EF model.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new IssueHistoryEntityConfiguration());
        }
    }
}
