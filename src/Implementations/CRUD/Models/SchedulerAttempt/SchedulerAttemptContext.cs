/*
 * EF Core context over scheduler attempt rows. It is built from injected options or from a
 * connection string configured for Npgsql with lower-case naming, so Run_Id becomes column run_id
 * and Started_At becomes started_at. The mapping comes from SchedulerAttemptEntityConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace CRUD.Models.SchedulerAttempt
{
    public class SchedulerAttemptContext : DbContext
    {
        public DbSet<SchedulerAttemptEntity> SchedulerAttemptCollection { get; set; }

        public SchedulerAttemptContext(DbContextOptions<SchedulerAttemptContext> options)
               : base(options)
        { }
        public SchedulerAttemptContext(string connection)
               : base(new DbContextOptionsBuilder<SchedulerAttemptContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        { }
        /// <summary>
        /// With these conventions removed, the [Required] attributes on the entity do not decide EF
        /// nullability; the property types do, so Process_Id stays optional because it is long?.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove(typeof(RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(StringLengthAttributeConvention));
        }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new SchedulerAttemptEntityConfiguration());
        }
    }
}
