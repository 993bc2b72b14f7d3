/*
 * Maps CRUDModelEntity to its table and key. It stores the three JSON array properties as jsonb
 * text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace CRUD.Models.CRUDModel
{
    public class CRUDModelEntityConfiguration : IEntityTypeConfiguration<CRUDModelEntity>
    {
        public void Configure(EntityTypeBuilder<CRUDModelEntity> builder)
        {
            builder.ToTable("generic.crud_models");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");
            // Values are serialized with ToIndentedJson on write and parsed with JArray.Parse on
            // read. A stored value that is not a JSON array fails to load.
            builder.Property(x => x.Properties).HasColumnType("jsonb").HasConversion(v => JsonExtensions.ToIndentedJson(v), v => JArray.Parse(v));
            builder.Property(x => x.Handlers).HasColumnType("jsonb").HasConversion(v => JsonExtensions.ToIndentedJson(v), v => JArray.Parse(v));
            builder.Property(x => x.Unique).HasColumnType("jsonb").HasConversion(v => JsonExtensions.ToIndentedJson(v), v => JArray.Parse(v));
        }
    }
}
