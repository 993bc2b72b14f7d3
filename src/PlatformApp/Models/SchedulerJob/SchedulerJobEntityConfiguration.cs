using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace CRUD.Models.SchedulerJob;

public class SchedulerJobEntityConfiguration : IEntityTypeConfiguration<SchedulerJobEntity>
{
    public void Configure(EntityTypeBuilder<SchedulerJobEntity> builder)
    {
        builder.ToTable("crud_job");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Id).HasColumnName("id");
        // Retry is stored as jsonb through a text conversion and parsed back into a JObject.
        builder.Property(x => x.Retry).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JObject.Parse(v)
        );

        // Name is unique, so adding a second job with an existing name fails in the database.
        builder.HasIndex(x => x.Name).HasDatabaseName("ux_crud_job_name").IsUnique();
    }
}
