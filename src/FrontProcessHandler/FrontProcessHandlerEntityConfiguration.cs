using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using SAL.API;

namespace CRUD.FrontProcessHandler;

/// <summary>
/// Configuration model for "generic.front_process_handlers" with table.
/// </summary>
public class FrontProcessHandlerEntityConfiguration : IEntityTypeConfiguration<FrontProcessHandlerEntity>
{
    /// <summary>
    /// Configure method for "generic.front_process_handlers" with table.
    /// </summary>
    public void Configure(EntityTypeBuilder<FrontProcessHandlerEntity> builder)
    {
        // Configure table & schema name
        builder.ToTable("generic.front_process_handlers");

        // Configure primary key
        builder.HasKey(x => x.Id);

        // Configure properties
        builder.Property(x => x.Id)
            .HasColumnName("id");

        // Values are written as indented JSON text and read back with JArray.Parse, so the column
        // must always hold a JSON array. EF Core does not run converters on null, so a null value
        // stays a database null.
        builder.Property(x => x.CommandDto).HasColumnType("jsonb")
            .HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));

        builder.Property(x => x.ResultDto).HasColumnType("jsonb")
            .HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));
    }
}
