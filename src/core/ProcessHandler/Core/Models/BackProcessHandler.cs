/*
 * Describes a back-process handler record in generic.back_process_handlers: layer, service type,
 * command name, process name, optional priority, handler type, two save flags, and JSON arrays
 * describing the command and result payloads. BackProcessHandlerEntityConfiguration maps the key
 * and the two jsonb columns, and BackProcessHandlerContext applies it with lower-case column
 * names. BackProcessHandlerRepository passes BackProcessHandlerConfig.Value to its base and
 * creates a new context from one stored connection string on each CreateContext call.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using CRUD.Core.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.BackProcessHandler
{
    public class BackProcessHandlerEntity : IEntity<long>
    {
        public long Id { get; set; }

        [Required]
        public string Layer { get; set; }

        /// <summary>
        /// The name must start with a letter, be at least three characters long, hold only letters,
        /// digits and dots before its last character, and not end with a dot. Snapshots and
        /// Hub.Jobs pass, while Ab (too short) and Hub. (trailing dot) fail. The last character is
        /// checked only for not being a dot.
        /// </summary>
        [Required]
        [RegularExpression(@"^[a-zA-Z][a-zA-Z\d\.]+[^\.]$")]
        public string ServiceType { get; set; }

        /// <summary>
        /// Uses the same pattern as ServiceType: a leading letter, three or more characters, and no
        /// trailing dot.
        /// </summary>
        [Required]
        [RegularExpression(@"^[a-zA-Z][a-zA-Z\d\.]+[^\.]$")]
        public string CommandName { get; set; }

        [Required]
        public string ProcessName { get; set; }

        /// <summary>
        /// Priority is nullable, so a handler may have none, while every other value field here is
        /// required.
        /// </summary>
        public int? Priority { get; set; }

        [Required]
        public string HandlerType { get; set; }

        /// <summary>
        /// A bool is never null, so [Required] is always satisfied here and false is a valid value;
        /// the same holds for SaveManual.
        /// </summary>
        [Required]
        public bool SaveCompleted { get; set; }

        [Required]
        public bool SaveManual { get; set; }

        /// <summary>
        /// The attribute holds a JSON list describing each element of the array. Name and Type are
        /// required strings; the optional fields are IsRequired, Enums, Pattern, Min, Max,
        /// MinLength, MaxLength, their error messages, and a nested Properties array for
        /// sub-fields.
        /// </summary>
        [Properties("[{\"Name\":\"Name\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"Type\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"IsRequired\",\"Type\":\"bool\",\"Enums\":[]},{\"Name\":\"Enums\",\"Type\":\"JArray\",\"Enums\":[]},{\"Name\":\"Pattern\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"PatternErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Min\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Max\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MinLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MaxLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Properties\",\"Type\":\"JArray\",\"Enums\":[]}]")]
        public JArray CommandDto { get; set; }

        /// <summary>
        /// Carries the same element description as CommandDto, so result entries are described with
        /// the same field set as command entries.
        /// </summary>
        [Properties("[{\"Name\":\"Name\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"Type\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"IsRequired\",\"Type\":\"bool\",\"Enums\":[]},{\"Name\":\"Enums\",\"Type\":\"JArray\",\"Enums\":[]},{\"Name\":\"Pattern\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"PatternErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Min\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Max\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MinLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MaxLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Properties\",\"Type\":\"JArray\",\"Enums\":[]}]")]
        public JArray ResultDto { get; set; }
    }

    public class BackProcessHandlerEntityConfiguration : IEntityTypeConfiguration<BackProcessHandlerEntity>
    {
        public void Configure(EntityTypeBuilder<BackProcessHandlerEntity> builder)
        {
            builder.ToTable("generic.back_process_handlers");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");
            // Both DTO arrays are stored as jsonb text and parsed back with JArray.Parse, so each
            // column must hold a JSON array or reading throws.
            builder.Property(x => x.CommandDto).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));
            builder.Property(x => x.ResultDto).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));
        }
    }

    public class BackProcessHandlerContext : DbContext
    {
        public DbSet<BackProcessHandlerEntity> BackProcessHandlerCollection { get; set; }

        public BackProcessHandlerContext(DbContextOptions<BackProcessHandlerContext> options) : base(options)
        {
        }

        public BackProcessHandlerContext(string connection) : base(new DbContextOptionsBuilder<BackProcessHandlerContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Removing these keeps [Required], MaxLength and StringLength out of the EF model, so
            // they act only in data-annotation validation and not as column constraints.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration<BackProcessHandlerEntity>(new BackProcessHandlerEntityConfiguration());
        }
    }

    public class BackProcessHandlerRepository : BaseCRUDSimpleRepository<BackProcessHandlerEntity, long>
    {
        private readonly string _connection;

        public BackProcessHandlerRepository(string connection) : base(BackProcessHandlerConfig.Value)
        {
            // The string is adjusted once through WithErrorDetail, so every context created below
            // uses the same connection string.
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        public override DbContext CreateContext()
        {
            // Returns a new context on every call; the caller disposes it, and change tracking
            // does not carry over between calls.
            return new BackProcessHandlerContext(_connection);
        }
    }
}
