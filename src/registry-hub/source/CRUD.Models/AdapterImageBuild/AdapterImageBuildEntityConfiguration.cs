/*
 * Maps AdapterImageBuildEntity for Entity Framework: the table name, the key column, a jsonb
 * conversion for Refs and UTC conversions for the three timestamps. Unlike the image mapping, it
 * declares no unique index, so many builds may carry the same Image.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace CRUD.Models.AdapterImageBuild 
{	
	public class AdapterImageBuildEntityConfiguration : IEntityTypeConfiguration<AdapterImageBuildEntity> 
	{
		public void Configure(EntityTypeBuilder<AdapterImageBuildEntity> builder) 
		{
			builder.ToTable("hub.adapter_image_builds");
			builder.HasKey(x => x.Id);
			builder.Property(x => x.Id).HasColumnName("id");
			
			// Refs round-trips as indented JSON text. JArray.Parse fails on read if the stored
			// value is not an array.
			builder.Property(x => x.Refs)
						.HasColumnType("jsonb")
						.HasConversion(v => v.ToIndentedJson(), v => JArray.Parse((string) v));		
			
			builder.Property(x => x.BuiltAt)
						.HasConversion(time => time.ToUtc(), time => time.ToUtc());
			
			builder.Property(x => x.CreatedAt)
						.HasConversion(time => time.ToUtc(), time => time.ToUtc());
			
			builder.Property(x => x.UpdatedAt)
						.HasConversion(time => time.ToUtc(), time => time.ToUtc());
			
		}
	}
}
