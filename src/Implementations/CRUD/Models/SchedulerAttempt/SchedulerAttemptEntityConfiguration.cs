/*
 * Maps SchedulerAttemptEntity onto crud_attempt with Id in column id and Error stored as jsonb.
 * Both timestamps pass through ToUtc in each direction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace CRUD.Models.SchedulerAttempt
{
    public class SchedulerAttemptEntityConfiguration : IEntityTypeConfiguration<SchedulerAttemptEntity>
    {
        public void Configure(EntityTypeBuilder<SchedulerAttemptEntity> builder)
        {
            builder.ToTable("crud_attempt");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");
            // Error is written as the text from ToIndentedJson and read back with JObject.Parse.
            // EF Core does not pass null to these converters by default, so a missing Error stays
            // NULL.
            builder.Property(x => x.Error).HasColumnType("jsonb").HasConversion(
                v => v.ToIndentedJson(),
                v => JObject.Parse(v)
            );

            builder.Property(x => x.Started_At).HasConversion(
                time => time.ToUtc(),
                time => time.ToUtc()
            );

            builder.Property(x => x.Finished_At).HasConversion(
                time => time.ToUtc(),
                time => time.ToUtc()
            );
        }
    }
}
