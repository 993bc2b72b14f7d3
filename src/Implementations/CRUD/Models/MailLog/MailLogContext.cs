/*
 * EF Core context over mail log rows. It is built either from injected options or from a raw
 * connection string, which it configures for Npgsql with lower-case naming. The entity mapping
 * comes from MailLogEntityConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace CRUD.Models.MailLog
{
    public class MailLogContext : DbContext
    {
        public DbSet<MailLogEntity> MailLogCollection { get; set; }

        public MailLogContext(DbContextOptions<MailLogContext> options)
               : base(options)
        { }
        public MailLogContext(string connection)
               : base(new DbContextOptionsBuilder<MailLogContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        { }
        /// <summary>
        /// Removing these conventions stops the [Required], [MaxLength] and [StringLength]
        /// attributes from setting nullability or column lengths in the EF model.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove(typeof(RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(StringLengthAttributeConvention));
        }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new MailLogEntityConfiguration());
        }
    }
}
