/*
 * Maps the environment value entity to the generic.environment_values table, with Id as its key
 * stored in the lowercase column id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CRUD.Models.EnvironmentValue
{
    public class EnvironmentValueEntityConfiguration : IEntityTypeConfiguration<EnvironmentValueEntity>
    {
        public void Configure(EntityTypeBuilder<EnvironmentValueEntity> builder)
        {
            builder.ToTable("generic.environment_values");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");
        }
    }
}
