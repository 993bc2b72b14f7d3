/*
 * Maps ReleaseEntity onto hub.releases for ReleaseContext: the key column, eleven JSON properties
 * stored as jsonb, and five timestamps. On write, each JSON property is serialized with
 * ToIndentedJson. On read, it is parsed back with Newtonsoft, so the model side holds JObject or
 * JArray values.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace CRUD.Models.Release;

public class ReleaseEntityConfiguration : IEntityTypeConfiguration<ReleaseEntity>
{
    public void Configure(EntityTypeBuilder<ReleaseEntity> builder)
    {
        builder.ToTable("hub.releases");
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Id).HasColumnName("id");
        // Core, Conflict and Migrations are read with JObject.Parse, so their stored jsonb must be
        // an object; a stored array such as [1] makes the read throw. EF Core does not pass null
        // to value converters, so a null column stays null without parsing.
        builder.Property(x => x.Core).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JObject.Parse(v));
        builder.Property(x => x.Conflict).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JObject.Parse(v));
        builder.Property(x => x.Migrations).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JObject.Parse(v));
        // From here through Tasks, values are read with JArray.Parse and must be JSON arrays; a
        // stored object such as {} fails on read.
        builder.Property(x => x.Layers).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JArray.Parse(v));
        builder.Property(x => x.Images).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JArray.Parse(v));
        builder.Property(x => x.Adapters).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JArray.Parse(v));
        builder.Property(x => x.Repositories).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JArray.Parse(v));
        builder.Property(x => x.Branches).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JArray.Parse(v));
        builder.Property(x => x.Changes).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JArray.Parse(v));
        builder.Property(x => x.ArtifactChanges).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JArray.Parse(v));
        builder.Property(x => x.Tasks).HasColumnType("jsonb").HasConversion(
            v => v.ToIndentedJson(),
            v => JArray.Parse(v));

        // All five timestamps pass through ToUtc in both directions, the same way the
        // project_repositories mapping handles its times.
        builder.Property(x => x.CreatedAt).HasConversion(
            time => time.ToUtc(),
            time => time.ToUtc());
        builder.Property(x => x.BuiltAt).HasConversion(
            time => time.ToUtc(),
            time => time.ToUtc());
        builder.Property(x => x.ApprovedAt).HasConversion(
            time => time.ToUtc(),
            time => time.ToUtc());
        builder.Property(x => x.ReleasedAt).HasConversion(
            time => time.ToUtc(),
            time => time.ToUtc());
        builder.Property(x => x.MergedAt).HasConversion(
            time => time.ToUtc(),
            time => time.ToUtc());
    }
}
