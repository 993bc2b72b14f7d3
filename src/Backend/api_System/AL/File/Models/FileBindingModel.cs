/*
 * Describes file binding records in two forms and points both data paths at one table.
 * FileBindingConfig lists the properties, allowed values and enabled handlers for the generic CRUD
 * layer. FileBindingEntity and FileBindingEntityConfiguration describe the same columns for Entity
 * Framework Core. FileBindingRepository builds on the Dapper-based simple repository and keeps one
 * adjusted connection string. It uses that string both for new NpgsqlConnection objects and for
 * new FileBindingContext instances, so both paths reach the same database.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using CRUD.Core.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Npgsql;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.FileBinding;

/// <summary>
/// The Properties array mirrors FileBindingEntity property by property, and each Enums list repeats
/// the entity's AllowedValues. A change to a field or an allowed value has to be made in both
/// places to keep them matching.
/// </summary>
public static class FileBindingConfig
{
    /// <summary>
    /// Type DapperSimple matches the repository base class below. The Handlers list has Add, Get,
    /// GetAll, GetList, the three query variants, Update and Config, with no Delete, AddList or
    /// UpdateList entry, so only the listed operations are named for this model.
    /// </summary>
    public static readonly ModelConfig Value = new()
    {
        Name = "FileBinding",
        Table = "system.file_binding",
        ServiceType = "FileBindings",
        KeyName = "Id",
        KeyType = "long",
        Type = "DapperSimple",
        Properties = new[]
        {
            new PropertyConfig { Name = "FileId", Type = "string", IsRequired = true },
            new PropertyConfig { Name = "Purpose", Type = "string", IsRequired = true },
            new PropertyConfig { Name = "OwnerAuthId", Type = "long?" },
            new PropertyConfig { Name = "Status", Type = "string", IsRequired = true, Enums = new object[] { "pending", "attached", "deleted", "purged" } },
            new PropertyConfig { Name = "Visibility", Type = "string", IsRequired = true, Enums = new object[] { "public", "private" } },
            new PropertyConfig { Name = "Moderation", Type = "string", IsRequired = true, Enums = new object[] { "none", "pending", "approved", "rejected" } },
            new PropertyConfig { Name = "ModerationReason", Type = "string" },
            new PropertyConfig { Name = "Ref", Type = "string" },
            new PropertyConfig { Name = "Kinds", Type = "string[]" },
            new PropertyConfig { Name = "Kind", Type = "string" },
            new PropertyConfig { Name = "ContentType", Type = "string" },
            new PropertyConfig { Name = "Size", Type = "long?" },
            new PropertyConfig { Name = "Sha256", Type = "string" },
            new PropertyConfig { Name = "Width", Type = "int?" },
            new PropertyConfig { Name = "Height", Type = "int?" },
            new PropertyConfig { Name = "Variants", Type = "string[]" },
            new PropertyConfig { Name = "ExpiresAt", Type = "DateTime?" },
            new PropertyConfig { Name = "UploadedAt", Type = "DateTime?" },
            new PropertyConfig { Name = "AttachedAt", Type = "DateTime?" },
            new PropertyConfig { Name = "DeletedAt", Type = "DateTime?" },
            new PropertyConfig { Name = "CreatedAt", Type = "DateTime?" },
            new PropertyConfig { Name = "UpdatedAt", Type = "DateTime?" },
        },
        Handlers = new[] { "Add", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "Config" }
    };
}

/// <summary>
/// Entity
/// </summary>
public class FileBindingEntity : IEntity<long>
{
    /// <summary>
    /// 
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// 
    /// </summary>
    [Required]
    public string FileId { get; set; }

    /// <summary>
    /// 
    /// </summary>
    [Required]
    public string Purpose { get; set; }

    /// <summary>
    /// 
    /// </summary>
    public long? OwnerAuthId { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    [Required]
    [AllowedValues("pending","attached","deleted","purged")]
    public string Status { get; set; }

    /// <summary>
    /// 
    /// </summary>
    [Required]
    [AllowedValues("public","private")]
    public string Visibility { get; set; }

    /// <summary>
    /// 
    /// </summary>
    [Required]
    [AllowedValues("none","pending","approved","rejected")]
    public string Moderation { get; set; }

    /// <summary>
    /// 
    /// </summary>
    public string ModerationReason { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public string Ref { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public string[] Kinds { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public string Kind { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public string ContentType { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public long? Size { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public string Sha256 { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public int? Width { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public int? Height { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public string[] Variants { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public DateTime? ExpiresAt { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public DateTime? UploadedAt { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public DateTime? AttachedAt { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public DateTime? DeletedAt { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public DateTime? CreatedAt { get; set; } = null;

    /// <summary>
    /// 
    /// </summary>
    public DateTime? UpdatedAt { get; set; } = null;
}

/// <summary>
/// 
/// </summary>
public class FileBindingEntityConfiguration : IEntityTypeConfiguration<FileBindingEntity>
{
    /// <summary>
    /// 
    /// </summary>
    /// <param name="builder"></param>
    public void Configure(EntityTypeBuilder<FileBindingEntity> builder)
    {
        // The table string is the same as FileBindingConfig.Table, and the two must change
        // together.
        builder.ToTable("system.file_binding");

        builder.HasKey(x => x.Id);
        // Id is mapped to id explicitly. When the context is built from a connection string, the
        // other properties take lower-case names from the naming convention; for example,
        // OwnerAuthId becomes ownerauthid.
        builder.Property(x => x.Id).HasColumnName("id");

        // Each nullable timestamp passes through ToUtc both on write and on read, so values go to
        // and come from the database in the same form. A new DateTime column needs the same line
        // to be handled alike.
        builder.Property(x => x.ExpiresAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
        builder.Property(x => x.UploadedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
        builder.Property(x => x.AttachedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
        builder.Property(x => x.DeletedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
        builder.Property(x => x.CreatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
        builder.Property(x => x.UpdatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());

        // The unique index named ux_system_file_binding_fileid allows one binding per FileId in
        // the model, so a second row with an existing FileId conflicts with it.
        builder.HasIndex(x => x.FileId).HasDatabaseName("ux_system_file_binding_fileid").IsUnique();
    }
}

/// <summary>
/// 
/// </summary>
public class FileBindingContext : DbContext
{
    /// <summary>
    /// 
    /// </summary>
    public DbSet<FileBindingEntity> FileBindingCollection { get; set; }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="options"></param>
    public FileBindingContext(DbContextOptions<FileBindingContext> options) : base(options)
    {
    }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="connection"></param>
    public FileBindingContext(string connection) : base(new DbContextOptionsBuilder<FileBindingContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
    {
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="configurationBuilder"></param>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Removing these conventions keeps [Required] from making columns non-nullable and keeps
        // length attributes from sizing columns. The data annotations on FileBindingEntity
        // therefore affect validation but not the EF column model.
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="modelBuilder"></param>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Table, key, UTC conversions and the FileId index come only from
        // FileBindingEntityConfiguration, applied here.
        modelBuilder.ApplyConfiguration(new FileBindingEntityConfiguration());
    }
}

/// <summary>
/// 
/// </summary>
public class FileBindingRepository : BaseCRUDDapperSimpleRepository<FileBindingEntity, long>
{
    /// <summary>
    /// This field is set once in the constructor and shared by CreateConnection and CreateContext.
    /// Each call gets a new connection or context object, which the caller then owns.
    /// </summary>
    private readonly string _connection;

    /// <summary>
    /// 
    /// </summary>
    /// <param name="connection"></param>
    public FileBindingRepository(string connection) : base(FileBindingConfig.Value)
    {
        // ConnectionStrings.WithErrorDetail is applied once here rather than in each factory
        // method, so the Dapper and EF paths use an identical string.
        _connection = ConnectionStrings.WithErrorDetail(connection);
    }

    /// <summary>
    /// 
    /// </summary>
    public override NpgsqlConnection CreateConnection() => new NpgsqlConnection(_connection);

    /// <summary>
    /// 
    /// </summary>
    public override DbContext CreateContext() => new FileBindingContext(_connection);
}
