/*
 * Maps ContourEntity to hub.contours, with Id as the key in column id. CreatedAt and UpdatedAt
 * pass through ToUtc in both directions, so values are converted the same way on save and on load.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Npgsql;
using SAL.Abstractions;

namespace CRUD.Models.Contour
{
    public class ContourEntityConfiguration : IEntityTypeConfiguration<ContourEntity>
    {
        public void Configure(EntityTypeBuilder<ContourEntity> builder)
        {
            builder.ToTable("hub.contours");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");

            builder.Property(x => x.CreatedAt).HasConversion<DateTime?>(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.UpdatedAt).HasConversion<DateTime?>(time => time.ToUtc(), time => time.ToUtc());
        }
    }
}
