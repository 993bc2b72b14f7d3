/*
 * Entity Framework context over the project_repositories table. It can be built from injected
 * options, or directly from a connection string as ProjectRepositoryRepository.CreateContext does.
 * ProjectRepositoryEntityConfiguration supplies the table, key, timestamp and index mapping when
 * the model is built.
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

namespace CRUD.Models.ProjectRepository;

public class ProjectRepositoryContext : DbContext
{
    public DbSet<ProjectRepositoryEntity> ProjectRepositoryCollection { get; set; }

    public ProjectRepositoryContext(DbContextOptions<ProjectRepositoryContext> options) : base(options) { }
        
    /// <summary>
    /// No options are injected on this path, so the constructor configures Npgsql and the lowercase
    /// naming convention itself from the string alone.
    /// </summary>
    public ProjectRepositoryContext(string connection) : base(new DbContextOptionsBuilder<ProjectRepositoryContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options) { }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // With these conventions removed, the Required, MaxLength and StringLength attributes on
        // the entity stay in place but no longer set nullability or column lengths in the EF
        // model.
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
        configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new ProjectRepositoryEntityConfiguration());
    }
}
