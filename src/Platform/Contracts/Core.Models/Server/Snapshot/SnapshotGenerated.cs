/*
 * Gives snapshot records the same two access paths as the other server models. SnapshotContext
 * maps SnapshotEntity through SnapshotEntityConfiguration over Npgsql with lowercase column names.
 * SnapshotRepository passes SnapshotConfig to the Dapper-based base and builds connections and
 * contexts from one adjusted connection string.
 */
using Microsoft.EntityFrameworkCore;
using CRUD.Core.Implementations;

namespace CRUD.Models.Snapshot
{
    public class SnapshotContext: DbContext
    {
        public DbSet<SnapshotEntity> SnapshotCollection{get;set;}

        public SnapshotContext(DbContextOptions<SnapshotContext> options):base(options)
        {
        }

        public SnapshotContext(string connection):base(new DbContextOptionsBuilder<SnapshotContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Keeps [Required] and length attributes on SnapshotEntity from setting nullability or
            // column lengths in the EF model.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new SnapshotEntityConfiguration());
        }
    }

    public class SnapshotRepository: BaseCRUDDapperSimpleRepository<SnapshotEntity, long>
    {
        private readonly string _connection;

        public SnapshotRepository(string connection):base(SnapshotConfig.Value)
        {
            // Adjusted once; each CreateConnection and CreateContext call builds a new object from
            // this same string.
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        public override Npgsql.NpgsqlConnection CreateConnection()
        {
            return new Npgsql.NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            return new SnapshotContext(_connection);
        }
    }
}
