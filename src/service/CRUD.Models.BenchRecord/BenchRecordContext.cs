/*
 * Entity Framework Core context for bench records on PostgreSQL. It accepts either prepared
 * options or a connection string, and it applies BenchRecordEntityConfiguration when the model is
 * built.
 */
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Npgsql.EntityFrameworkCore.PostgreSQL;

namespace CRUD.Models.BenchRecord
{
    public class BenchRecordContext : DbContext
    {
        public DbSet<BenchRecordEntity> BenchRecordCollection { get; set; }

        public BenchRecordContext(DbContextOptions<BenchRecordContext> options) : base(options)
        {
        }

        /// <summary>
        /// Used by BenchRecordRepository.CreateContext. Options are built here with Npgsql and
        /// lower-case identifier naming.
        /// </summary>
        public BenchRecordContext(string connection)
            : base(new DbContextOptionsBuilder<BenchRecordContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        /// <summary>
        /// Data-annotation length and required attributes no longer set column nullability or
        /// length in the model. A non-nullable CLR type such as long or int stays required
        /// regardless.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove(typeof(RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new BenchRecordEntityConfiguration());
        }
    }
}
