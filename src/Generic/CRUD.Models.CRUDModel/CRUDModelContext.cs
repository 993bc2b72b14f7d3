/*
 * Maps CRUD model definitions to a PostgreSQL table through Entity Framework Core. The context can
 * take prepared options or a bare connection string, and it applies CRUDModelEntityConfiguration
 * when the model is built.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Newtonsoft.Json.Linq;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using SAL.Abstractions;

namespace CRUD.Models.CRUDModel
{
    public class CRUDModelContext : DbContext
    {
        public DbSet<CRUDModelEntity> CRUDModelCollection { get; set; }

        public CRUDModelContext(DbContextOptions<CRUDModelContext> options) : base(options)
        {
        }

        /// <summary>
        /// Builds its own options from the connection string. Npgsql is the provider, and
        /// identifiers are mapped in lower case.
        /// </summary>
        public CRUDModelContext(string connection)
            : base(new DbContextOptionsBuilder<CRUDModelContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        /// <summary>
        /// Removes the conventions that read [Required], [MaxLength] and [StringLength]. Those
        /// attributes on entity properties then no longer set column nullability or length in the
        /// model.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove(typeof(RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {            
            modelBuilder.ApplyConfiguration(new CRUDModelEntityConfiguration());                             
        }
    }
}
