/*
 * Maps ProjectLayerEntity for EF Core onto hub.project_layers, with id as the key column and
 * CreatedAt and UpdatedAt converted through ToUtc; ProjectLayerContext applies this when building
 * its model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using CRUD.Core.Definitions;
using SAL.Abstractions;

namespace CRUD.Models.ProjectLayer
{
    public class ProjectLayerEntityConfiguration : IEntityTypeConfiguration<ProjectLayerEntity>
    {
        public void Configure(EntityTypeBuilder<ProjectLayerEntity> builder)
        {
            builder.ToTable("hub.project_layers");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");
            // The conversion runs on write and on read alike, so loaded CreatedAt values get the
            // same treatment.
            builder.Property(x => x.CreatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.UpdatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
        }
    }
}
