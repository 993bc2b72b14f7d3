/*
 * Maps back-process handler entities to their table, keyed by Id, and stores the two JSON payload
 * properties as jsonb text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using SAL.API;

namespace CRUD.BackProcessHandler
{
    public class BackProcessHandlerEntityConfiguration : IEntityTypeConfiguration<BackProcessHandlerEntity>
    {
        public void Configure(EntityTypeBuilder<BackProcessHandlerEntity> builder)
        {
            builder.ToTable("generic.back_process_handlers");

            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id)
                .HasColumnName("id")
                ;

            // The converter writes the array with ToIndentedJson and reads it back through
            // JArray.Parse, so the stored value must be a JSON array; any other JSON shape fails
            // on load.
            builder.Property(x => x.CommandDto)
                .HasColumnType("jsonb")
                .HasConversion<string>(v => v.ToIndentedJson(), v => JArray.Parse(v))
                ;

            builder.Property(x => x.ResultDto)
                .HasColumnType("jsonb")
                .HasConversion<string>(v => v.ToIndentedJson(), v => JArray.Parse(v))
                ;
        }
    }
}
