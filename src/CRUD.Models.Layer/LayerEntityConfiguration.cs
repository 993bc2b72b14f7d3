/*
 * Maps LayerEntity for EF Core: its table, its key column and conversions on both timestamps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SAL.Abstractions;

using CRUD.Core.Definitions;

namespace  CRUD.Models.Layer
{

	public class LayerEntityConfiguration : IEntityTypeConfiguration<LayerEntity>
	{
	    public void Configure(EntityTypeBuilder<LayerEntity> builder)
	    {
	        builder.ToTable("hub.layers");
	        builder.HasKey(x => x.Id);
	        builder.Property(x => x.Id).HasColumnName("id");
	        // CreatedAt and UpdatedAt run through ToUtc on write and on read alike, applied to the
	        // nullable value.
	        builder.Property(x=>x.CreatedAt).HasConversion(time=>time.ToUtc(), time=>time.ToUtc());
	        builder.Property(x=>x.UpdatedAt).HasConversion(time=>time.ToUtc(), time=>time.ToUtc());
	    }
	}
}
