/*
 * Maps servers to the hub.servers table with Entity Framework Core on PostgreSQL. When
 * ServerContext builds its model, it applies ServerEntityConfiguration. That configuration sets
 * the table, the key column name and a UTC conversion on both timestamps.
 */
namespace CRUD.Server
{   
    using System;
    using SAL.CRUD.Core.Definitions;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Metadata.Builders;
    using SAL.API;

    public class ServerEntity : IEntity<long>
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Description { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    public class ServerEntityConfiguration : IEntityTypeConfiguration<ServerEntity>
    {
        public void Configure(EntityTypeBuilder<ServerEntity> builder)
        {
            builder.ToTable("hub.servers");

            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");
            // Both the write and the read direction pass through DateTimeHelper.ToUtc, so stored
            // and loaded values get the same conversion. UpdatedAt below is handled the same way.
            builder.Property(x => x.CreatedAt).HasConversion(time => DateTimeHelper.ToUtc(time), time => DateTimeHelper.ToUtc(time));
            builder.Property(x => x.UpdatedAt).HasConversion(time => DateTimeHelper.ToUtc(time), time => DateTimeHelper.ToUtc(time));
        }
    }

    public class ServerContext : DbContext
    {
        public DbSet<ServerEntity> ServerCollection { get; set; }

        public ServerContext(DbContextOptions<ServerContext> options) : base(options)
        {
        }

        /// <summary>
        /// Builds its own options from a connection string, using the Npgsql provider with
        /// lower-case naming. ServerRepository.CreateContext creates contexts through this
        /// constructor.
        /// </summary>
        public ServerContext(string connection) : base(new DbContextOptionsBuilder<ServerContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }
        
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new ServerEntityConfiguration());
        }
    }
}
