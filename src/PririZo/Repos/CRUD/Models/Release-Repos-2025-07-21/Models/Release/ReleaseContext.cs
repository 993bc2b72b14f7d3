/*
 * Entity Framework context for ReleaseEntity rows. It is created either from injected options or
 * from a raw connection string, which is how ReleaseRepository.CreateContext builds it.
 * ReleaseEntityConfiguration supplies the table, jsonb and timestamp mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CRUD.Core;
using CRUD.Core.Definitions;

namespace CRUD.Models.Release;

public class ReleaseContext : DbContext
{
    public DbSet<ReleaseEntity> ReleaseCollection { get; set; }

    public ReleaseContext(DbContextOptions<ReleaseContext> options) : base(options) { }
        
    /// <summary>
    /// This overload configures Npgsql and lowercase naming itself, so the connection string is all
    /// it needs.
    /// </summary>
    public ReleaseContext(string connection) : base(new DbContextOptionsBuilder<ReleaseContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options) { }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // The validation attributes stay on the entity, but with these conventions removed they no
        // longer set nullability or maximum lengths in the EF model.
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new ReleaseEntityConfiguration());
    }
}
