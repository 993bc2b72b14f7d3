/*
 * Gives EF Core access to layers over PostgreSQL, from injected options or from a connection
 * string, and applies LayerEntityConfiguration while building the model.
 */
using Microsoft.EntityFrameworkCore;

namespace  CRUD.Models.Layer
{
	public class LayerContext : DbContext
	{
		public DbSet<LayerEntity> LayerCollection { get; set; }

		public LayerContext(DbContextOptions<LayerContext> options) : base(options)
		{
		}

		/// <summary>
		/// Property names become lowercase column names here, so UpdatedAt is read from and written
		/// to column updatedat.
		/// </summary>
		public LayerContext(string connection) : base(new DbContextOptionsBuilder<LayerContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
		{
		}

		protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
		{
			// Dropping these conventions keeps [Required] and length attributes on LayerEntity out
			// of the EF model, so Name and Repo are not made non-nullable there.
			configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
			configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
			configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
		}

		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			modelBuilder.ApplyConfiguration(new LayerEntityConfiguration());
		}
	}
}
