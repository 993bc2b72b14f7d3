/*
 * Maps ProjectEntity for EF Core: its table, its key column and conversions on both timestamps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SAL.Abstractions;

using CRUD.Core.Definitions;

namespace  CRUD.Models.Project
{

	public class ProjectEntityConfiguration : IEntityTypeConfiguration<ProjectEntity>
	{
	    public void Configure(EntityTypeBuilder<ProjectEntity> builder)
	    {
	        builder.ToTable("hub.projects");
	        builder.HasKey(x => x.Id);
	        builder.Property(x => x.Id).HasColumnName("id");
	        // Both timestamps pass through ToUtc when saved and again when loaded, so the two
	        // directions apply the same step.
	        builder.Property(x=>x.CreatedAt).HasConversion(time=>time.ToUtc(), time=>time.ToUtc());
	        builder.Property(x=>x.UpdatedAt).HasConversion(time=>time.ToUtc(), time=>time.ToUtc());
	    }
	}
}
