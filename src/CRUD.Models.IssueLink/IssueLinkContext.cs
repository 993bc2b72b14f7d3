/*
 * Gives EF Core access to issue links over PostgreSQL, built either from injected options or from
 * a bare connection string, and applies IssueLinkEntityConfiguration when the model is built.
 */
using Microsoft.EntityFrameworkCore;

namespace  CRUD.Models.IssueLink
{
	public class IssueLinkContext : DbContext
	{
		public DbSet<IssueLinkEntity> IssueLinkCollection { get; set; }

		public IssueLinkContext(DbContextOptions<IssueLinkContext> options) : base(options)
		{
		}

		/// <summary>
		/// UseLowerCaseNamingConvention turns property names into lowercase column names, so FromId
		/// maps to column fromid.
		/// </summary>
		public IssueLinkContext(string connection) : base(new DbContextOptionsBuilder<IssueLinkContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
		{
		}

		protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
		{
			// With these conventions removed, [Required], [MaxLength] and [StringLength] no longer
			// shape the EF model, so Kind is not made non-nullable there.
			configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
			configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
			configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
		}

		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			modelBuilder.ApplyConfiguration(new IssueLinkEntityConfiguration());
		}
	}
}
