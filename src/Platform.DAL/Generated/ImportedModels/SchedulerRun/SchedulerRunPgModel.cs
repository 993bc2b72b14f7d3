/*
 * Provides the Entity Framework mapping, a DbContext and a Dapper-style repository for
 * SchedulerRun rows. The repository passes its connection string through
 * ConnectionStrings.WithErrorDetail once. It then uses the stored result for each new
 * NpgsqlConnection and each new SchedulerRunContext, so both access paths share one setting. The
 * context applies SchedulerRunEntityConfiguration when its model is built.
 */
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Npgsql;
using SAL.Abstractions;
using System.Collections.Generic;
namespace CRUD.Models.SchedulerRun
{
    public class SchedulerRunEntityConfiguration : IEntityTypeConfiguration<SchedulerRunEntity>
    {
        public void Configure(EntityTypeBuilder<SchedulerRunEntity> builder)
        {
            builder.ToTable("crud_run");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id)
                   .HasColumnName("id");
            // Last_Error and Result are stored as jsonb. Writes turn the JObject into text with
            // ToIndentedJson, and reads rebuild it with JObject.Parse.
            builder.Property(x => x.Last_Error)
                   .HasColumnType("jsonb")
                   .HasConversion<string>(v => v.ToIndentedJson(), v => Newtonsoft.Json.Linq.JObject.Parse(v));
            builder.Property(x => x.Result)
                   .HasColumnType("jsonb")
                   .HasConversion<string>(v => v.ToIndentedJson(), v => Newtonsoft.Json.Linq.JObject.Parse(v));
            // Each of the three timestamps passes through ToUtc both when written and when read.
            builder.Property(x => x.Scheduled_At)
                   .HasConversion(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.Started_At)
                   .HasConversion(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.Finished_At)
                   .HasConversion(time => time.ToUtc(), time => time.ToUtc());
        }
    }
    public class SchedulerRunContext : DbContext
    {
        public DbSet<SchedulerRunEntity> SchedulerRunCollection { get; set; }
        public SchedulerRunContext(DbContextOptions<SchedulerRunContext> options) : base(options) { }
        /// <summary>
        /// UseLowerCaseNamingConvention lower-cases property names for columns, so Job_Id maps to
        /// job_id. Id is also mapped explicitly to id.
        /// </summary>
        public SchedulerRunContext(string connection) : base(new DbContextOptionsBuilder<SchedulerRunContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options) { }
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // With these three conventions removed, EF ignores [Required], [MaxLength] and
            // [StringLength] when building this context's model.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new SchedulerRunEntityConfiguration());
        }
    }
    public class SchedulerRunRepository : BaseCRUDDapperSimpleRepository<SchedulerRunEntity, long>
    {
        private readonly string _connection;
        public SchedulerRunRepository(string connection) : base(SchedulerRunConfig.Value)
        {
            // The processed string is kept, and both connection paths use it instead of the raw
            // argument.
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }
        public override NpgsqlConnection CreateConnection()
        {
            // Each call returns a new, unopened connection.
            return new NpgsqlConnection(_connection);
        }
        public override DbContext CreateContext()
        {
            return new SchedulerRunContext(_connection);
        }
    }
}
