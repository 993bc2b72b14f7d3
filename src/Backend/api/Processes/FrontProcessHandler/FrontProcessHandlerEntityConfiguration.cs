/*
 * Maps FrontProcessHandlerEntity onto its table. Id is the key in column id, and the four
 * JSON-typed properties are stored as jsonb through string value converters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace CRUD.Models.FrontProcessHandler
{
    /// <summary>
    /// FrontProcessHandlerEntityConfiguration
    /// </summary>
    public class FrontProcessHandlerEntityConfiguration : IEntityTypeConfiguration<FrontProcessHandlerEntity>
    {
        /// <summary>
        /// 
        /// </summary>
        /// <param name="builder"></param>
        public void Configure(EntityTypeBuilder<FrontProcessHandlerEntity> builder)
        {
            builder.ToTable("generic.front_process_handlers");

            builder.HasKey(x => x.Id);
            // The explicit name id matches what the lower-case naming convention would produce.
            builder.Property(x => x.Id).HasColumnName("id");

            // Each JSON property is written as the string from ToIndentedJson and read back by
            // parsing. Channels parses as an object and the three Dto properties as arrays, so a
            // stored value of the other JSON kind cannot be read back into that property.
            builder.Property(x => x.Channels).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JObject.Parse(v));
            builder.Property(x => x.CommandDto).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));
            builder.Property(x => x.ResultDto).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));
            builder.Property(x => x.ErrorsDto).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));
        }
    }
}
