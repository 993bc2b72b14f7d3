/*
 * Maps IssueEntity to hub.issues, with Id as the key in column id. It stores the three JArray
 * properties as jsonb text and passes SnapshotAt, CreatedAt and UpdatedAt through ToUtc on save
 * and on load.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using Npgsql;
using SAL.Abstractions;

namespace CRUD.Models.Issue
{
    public class IssueEntityConfiguration : IEntityTypeConfiguration<IssueEntity>
    {
        public void Configure(EntityTypeBuilder<IssueEntity> builder)
        {
            builder.ToTable("hub.issues");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");

            // Written as indented JSON and read back with JArray.Parse, so stored text that is a
            // JSON object such as {"a":1} throws on load. EF does not run the converter for null
            // by default, so null stays null.
            builder.Property(x => x.Repositories).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));
            builder.Property(x => x.Changes).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));
            builder.Property(x => x.ArtifactChanges).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));

            builder.Property(x => x.SnapshotAt).HasConversion<DateTime?>(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.CreatedAt).HasConversion<DateTime?>(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.UpdatedAt).HasConversion<DateTime?>(time => time.ToUtc(), time => time.ToUtc());
        }
    }
}
