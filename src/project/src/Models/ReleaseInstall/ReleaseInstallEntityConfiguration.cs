/*
 * Maps release install entities to the hub.release_installs table, with Id as the key stored in
 * the id column. The three timestamps ConfirmedAt, StartedAt and FinishedAt are each passed
 * through ToUtc, both when written to the database and when read back.
 */
namespace CRUD.Models.ReleaseInstall
{
    using CRUD.Models.Release;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Metadata.Builders;
    using SAL.Abstractions;

    public class ReleaseInstallEntityConfiguration : IEntityTypeConfiguration<ReleaseInstallEntity>
    {
        public void Configure(EntityTypeBuilder<ReleaseInstallEntity> builder)
        {
            builder.ToTable("hub.release_installs");

            builder.HasKey(x => x.Id);

            builder.Property(x => x.Id)
                .HasColumnName("id");

            // The same ToUtc call is used for both the store and the read direction. As a result,
            // values saved and values loaded get the same time handling, and the three timestamp
            // columns are treated alike.
            builder.Property(x => x.ConfirmedAt)
                .HasConversion(
                    time => time.ToUtc(),
                    time => time.ToUtc()
                );

            builder.Property(x => x.StartedAt)
                .HasConversion(
                    time => time.ToUtc(),
                    time => time.ToUtc()
                );

            builder.Property(x => x.FinishedAt)
                .HasConversion(
                    time => time.ToUtc(),
                    time => time.ToUtc()
                );
        }
    }
}
