/*
 * Maps IssueHistoryEntity for EF Core: its table name, its key column and value conversions on its
 * two date fields.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SAL.Abstractions;

using CRUD.Core.Definitions;

namespace  CRUD.Models.IssueHistory
{

	public class IssueHistoryEntityConfiguration : IEntityTypeConfiguration<IssueHistoryEntity>
	{
	    public void Configure(EntityTypeBuilder<IssueHistoryEntity> builder)
	    {
	        builder.ToTable("hub.issue_history");
	        builder.HasKey(x => x.Id);
	        builder.Property(x => x.Id).HasColumnName("id");
	        // At and CreatedAt pass through ToUtc both when written and when read, so loaded
	        // values go through the same step as saved ones.
	        builder.Property(x=>x.At).HasConversion(time=>time.ToUtc(), time=>time.ToUtc());
	        builder.Property(x=>x.CreatedAt).HasConversion(time=>time.ToUtc(), time=>time.ToUtc());
	    }
	}
}
