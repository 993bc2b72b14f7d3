/*
 * Entity Framework Core context for contours. It can be built from injected options or from a bare
 * PostgreSQL connection string with lower-case naming. It strips the required and length attribute
 * conventions, then applies ContourEntityConfiguration.
 */
using Microsoft.EntityFrameworkCore;

namespace CRUD.Models.Contour
{
    public class ContourContext : DbContext
    {
        public DbSet<ContourEntity> ContourCollection { get; set; }

        public ContourContext(DbContextOptions<ContourContext> options) : base(options)
        {
        }

        /// <summary>
        /// This constructor is the one ContourRepository.CreateContext uses; the options are built
        /// here from the connection string alone.
        /// </summary>
        public ContourContext(string connection)
            : base(new DbContextOptionsBuilder<ContourContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Without these conventions, [Required] and length attributes on ContourEntity do not
            // shape column nullability or size in the EF model.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new ContourEntityConfiguration());
        }
    }
}
