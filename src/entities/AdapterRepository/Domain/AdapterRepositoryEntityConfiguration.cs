/*
 * Maps AdapterRepositoryEntity to hub.adapter_repositories, with Id as the key in column id. Both
 * timestamps pass through ToUtc when written and when read.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SAL.Abstractions;

namespace CRUD.Models.AdapterRepository;

public class AdapterRepositoryEntityConfiguration : IEntityTypeConfiguration<AdapterRepositoryEntity>
{
    public void Configure(EntityTypeBuilder<AdapterRepositoryEntity> builder)
    {
        builder.ToTable("hub.adapter_repositories");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Id).HasColumnName("id");

        builder.Property(x => x.CreatedAt).HasConversion<DateTime?>(time => time.ToUtc(), time => time.ToUtc());
        builder.Property(x => x.UpdatedAt).HasConversion<DateTime?>(time => time.ToUtc(), time => time.ToUtc());

        // Where this index exists in the schema, a second row with the same Name is rejected by
        // the database.
        builder.HasIndex(x => x.Name).IsUnique()
               .HasDatabaseName("ux_hub_adapter_repositories_name");
    }
}
