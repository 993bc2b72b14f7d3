/*
 * Gives EF Core access to projects over PostgreSQL, from injected options or from a connection
 * string, and applies ProjectEntityConfiguration when the model is built.
 */
using Microsoft.EntityFrameworkCore;

namespace  CRUD.Models.Project
{
	public class ProjectContext : DbContext
	{
		public DbSet<ProjectEntity> ProjectCollection { get; set; }

		public ProjectContext(DbContextOptions<ProjectContext> options) : base(options)
		{
		}

		/// <summary>
		/// The lowercase naming convention maps ProtectBranches to column protectbranches and Name
		/// to name.
		/// </summary>
		public ProjectContext(string connection) : base(new DbContextOptionsBuilder<ProjectContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
		{
		}

		protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
		{
			// Removing these conventions means the [Required] on ProjectEntity.Name does not make
			// that column non-nullable in the EF model.
			configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
			configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
			configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
		}

		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			modelBuilder.ApplyConfiguration(new ProjectEntityConfiguration());
		}
	}
}
