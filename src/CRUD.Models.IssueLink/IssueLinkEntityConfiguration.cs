/*
 * Maps IssueLinkEntity for EF Core: its table, its key column, a date conversion and a unique
 * index over the pair of ids.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SAL.Abstractions;

using CRUD.Core.Definitions;

namespace  CRUD.Models.IssueLink
{

	public class IssueLinkEntityConfiguration : IEntityTypeConfiguration<IssueLinkEntity>
	{
	    public void Configure(EntityTypeBuilder<IssueLinkEntity> builder)
	    {
	        builder.ToTable("hub.issue_links");
	        builder.HasKey(x => x.Id);
	        builder.Property(x => x.Id).HasColumnName("id");
	        builder.Property(x=>x.CreatedAt).HasConversion(time=>time.ToUtc(), time=>time.ToUtc());
	        // The pair FromId, ToId is unique whatever the Kind: with 5 to 9 depends_on stored, 5
	        // to 9 relates collides, while 9 to 5 is a different pair.
	        builder.HasIndex(x=> new {x.FromId, x.ToId}).IsUnique().HasDatabaseName("ux_hub_issue_links_fromid_toid");
	    }
	}
}
