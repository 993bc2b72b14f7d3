/*
 * Maps AdapterImageEntity for Entity Framework: the table, the key column, JSON and timestamp
 * conversions, and a unique index on the name. AdapterImageContext applies it while building its
 * model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace CRUD.Models.AdapterImage 
{	
	public class AdapterImageEntityConfiguration : IEntityTypeConfiguration<AdapterImageEntity> 
	{
		public void Configure(EntityTypeBuilder<AdapterImageEntity> builder) 
		{
			builder.ToTable("hub.adapter_images");
			builder.HasKey(x => x.Id);
			builder.Property(x => x.Id).HasColumnName("id");
			
			// The value is stored as jsonb. It is written as indented JSON text and read back with
			// JArray.Parse, so the column must hold a JSON array, not an object.
			builder.Property(x => x.Repositories)
						.HasColumnType("jsonb")
						.HasConversion(v => v.ToIndentedJson(), v => JArray.Parse((string) v));				
			
			builder.Property(x => x.AdapterTypes)
						.HasColumnType("jsonb")
						.HasConversion(v => v.ToIndentedJson(), v => JArray.Parse((string) v));		
			
			// Both the write and the read pass through ToUtc, so the same conversion applies in
			// each direction.
			builder.Property(x => x.CreatedAt)
						.HasConversion(time => time.ToUtc(), time => time.ToUtc());
			
			builder.Property(x => x.UpdatedAt)
						.HasConversion(time => time.ToUtc(), time => time.ToUtc());
			
			builder.HasIndex(x => x.Name)
				.HasDatabaseName("ux_hub_adapter_images_name")
					.IsUnique();				
		}
	}
}
