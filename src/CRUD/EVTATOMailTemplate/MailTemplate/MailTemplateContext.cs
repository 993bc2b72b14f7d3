/*
 * EF Core context for mail templates on PostgreSQL, taking table, key, jsonb conversion and unique
 * index from MailTemplateEntityConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace CRUD.Models.MailTemplate
{
    public class MailTemplateContext : DbContext
    {
        public DbSet<MailTemplateEntity> MailTemplateCollection { get; set; }

        public MailTemplateContext(DbContextOptions<MailTemplateContext> options)
               : base(options)
        { }
        /// <summary>
        /// Builds its own options from a raw connection string with the Npgsql provider and
        /// lowercase naming; MailTemplateRepository uses this constructor.
        /// </summary>
        public MailTemplateContext(string connection)
               : base(new DbContextOptionsBuilder<MailTemplateContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        { }
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // With these conventions removed, [Required] and length attributes on the entity no
            // longer shape the EF model.
            configurationBuilder.Conventions.Remove(typeof(RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(StringLengthAttributeConvention));
        }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new MailTemplateEntityConfiguration());
        }
    }
}
