/*
 * Maps MailTemplateEntity to system.mail_template, with key column id, Data stored as jsonb text
 * and a unique index on Name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace CRUD.Models.MailTemplate
{
    public class MailTemplateEntityConfiguration : IEntityTypeConfiguration<MailTemplateEntity>
    {
        public void Configure(EntityTypeBuilder<MailTemplateEntity> builder)
        {
            builder.ToTable("system.mail_template");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");
            // Data is written through ToIndentedJson and read back through JObject.Parse, so every
            // load yields a freshly parsed JObject.
            builder.Property(x => x.Data).HasColumnType("jsonb").HasConversion(
                v => v.ToIndentedJson(),
                v => JObject.Parse(v)
            );

            builder.HasIndex(x => x.Name).HasDatabaseName("ux_system_mail_template_name").IsUnique();
        }
    }
}
