using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SAL.Abstractions;

namespace CRUD.Models.CmdTesterCase;

public class CmdTesterCaseEntityConfiguration : IEntityTypeConfiguration<CmdTesterCaseEntity>
{
    public void Configure(EntityTypeBuilder<CmdTesterCaseEntity> builder)
    {
        builder.ToTable("system.cmd_tester_case");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Id).HasColumnName("id");
        // The same conversion runs on write and on read, so stored and loaded times are both UTC.
        builder.Property(x => x.CreatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
        builder.Property(x => x.UpdatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
        // The pair CommandName and Name is unique. The same Name may appear under different
        // commands, but a duplicate pair is rejected by the database.
        builder.HasIndex(x => new { x.CommandName, x.Name }).HasDatabaseName("ux_system_cmd_tester_case_command_name").IsUnique();
    }
}
