/*
 * Maps MailLogEntity onto system.mail_log with Id as the key in column id. Both timestamps pass
 * through ToUtc when written and when read.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SAL.Abstractions;

namespace CRUD.Models.MailLog
{
    public class MailLogEntityConfiguration : IEntityTypeConfiguration<MailLogEntity>
    {
        public void Configure(EntityTypeBuilder<MailLogEntity> builder)
        {
            builder.ToTable("system.mail_log");
            builder.HasKey(x => x.Id);
            // Only Id is given an explicit column name. The other properties fall to the context's
            // lower-case naming, so CreatedAt maps to createdat.
            builder.Property(x => x.Id).HasColumnName("id");

            builder.Property(x => x.CreatedAt).HasConversion(
                time => time.ToUtc(),
                time => time.ToUtc()
            );

            builder.Property(x => x.SentAt).HasConversion(
                time => time.ToUtc(),
                time => time.ToUtc()
            );
        }
    }
}
