/*
 * Maps bench records to their table and converts the timestamps to UTC. It also adds a unique
 * index over Tag and Seq.
 */
using CRUD.Models.BenchRecord;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SAL.Abstractions;

namespace CRUD.Models.BenchRecord
{
    public class BenchRecordEntityConfiguration : IEntityTypeConfiguration<BenchRecordEntity>
    {
        public void Configure(EntityTypeBuilder<BenchRecordEntity> builder)
        {
            builder.ToTable("system.bench_record");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");
            // ToUtc runs both when writing and when reading. Values come back from the database
            // passed through the same conversion.
            builder.Property(x => x.CreatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.UpdatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
            // The database rejects a second row with the same Tag and Seq, such as two rows with
            // Tag "a" and Seq 1.
            builder.HasIndex(x => new { x.Tag, x.Seq }).IsUnique()
                .HasDatabaseName("ux_system_bench_record_tag_seq");
        }
    }
}
