/*
 * Maps ProjectRepositoryEntity for ProjectRepositoryContext: the table, the key column, the
 * timestamp conversions and a unique index on the id pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SAL.Abstractions;

namespace CRUD.Models.ProjectRepository;

public class ProjectRepositoryEntityConfiguration : IEntityTypeConfiguration<ProjectRepositoryEntity>
{
    public void Configure(EntityTypeBuilder<ProjectRepositoryEntity> builder)
    {
        builder.ToTable("hub.project_repositories");
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Id).HasColumnName("id");
        // The same ToUtc call runs on values being written and on values read back.
        builder.Property(x => x.CreatedAt).HasConversion(
            time => time.ToUtc(),
            time => time.ToUtc());
        builder.Property(x => x.UpdatedAt).HasConversion(
            time => time.ToUtc(),
            time => time.ToUtc());

        // Marks each ProjectId and RepositoryId pair unique. Where the index exists, a second row
        // for project 5 and repository 9 is rejected.
        builder.HasIndex(x => new { x.ProjectId, x.RepositoryId }).IsUnique().HasDatabaseName("ux_hub_project_repositories_projectid_repositoryid");
    }
}
