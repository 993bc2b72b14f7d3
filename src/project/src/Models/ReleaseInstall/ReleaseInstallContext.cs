/*
 * Entity Framework context over PostgreSQL for release install rows. It gets its table and column
 * mapping from ReleaseInstallEntityConfiguration, applied in OnModelCreating. It can be built
 * either from injected options or directly from a connection string.
 */
namespace CRUD.Models.ReleaseInstall
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Metadata.Conventions;
    using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

    public class ReleaseInstallContext : DbContext
    {
        public DbSet<ReleaseInstallEntity> ReleaseInstallCollection { get; set; } = null;

        public ReleaseInstallContext(DbContextOptions<ReleaseInstallContext> options)
            : base(options) { }

        /// <summary>
        /// Builds its own options so a context can be made from a bare connection string. The
        /// lower-case naming convention maps property names to lower-case column names.
        /// </summary>
        public ReleaseInstallContext(string connection)
        : base(new DbContextOptionsBuilder<ReleaseInstallContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        { }

        /// <summary>
        /// With these conventions removed, Required, MaxLength and StringLength attributes no
        /// longer make columns non-nullable or length-limited in the EF model.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove(typeof(RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new ReleaseInstallEntityConfiguration());
        }
    }
}
