/*
 * Defines the Entity Framework Core context for front process handler records. Options come either
 * from injected DbContextOptions or from a raw connection string, using Npgsql with lower-case
 * naming. The context then strips three attribute-driven conventions and applies
 * FrontProcessHandlerEntityConfiguration for table, key and jsonb mappings.
 */
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;

namespace CRUD.Models.FrontProcessHandler
{
    /// <summary>
    /// FrontProcessHandlerContext
    /// </summary>
    public class FrontProcessHandlerContext : DbContext
    {
        #region Properties
        
        /// <summary>
        /// 
        /// </summary>
        public DbSet<FrontProcessHandlerEntity> FrontProcessHandlerCollection { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="options"></param>
        public FrontProcessHandlerContext(DbContextOptions<FrontProcessHandlerContext> options) : base(options){}
        
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="connection"></param>
        public FrontProcessHandlerContext(string connection) : base(
            new DbContextOptionsBuilder<FrontProcessHandlerContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options){}
        #endregion

        /// <summary>
        /// 
        /// </summary>
        /// <param name="configurationBuilder"></param>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // With this convention removed, [Required] no longer marks columns non-nullable in the
            // EF model, so the attribute on Layer, Method and the other properties serves only
            // validation.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.
                RequiredPropertyAttributeConvention));
            // Any [MaxLength] on a mapped property no longer sets a column length in the model.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.
                MaxLengthAttributeConvention));
            // Likewise, [StringLength] is ignored for column sizing, so string columns keep EF's
            // default size.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.
                StringLengthAttributeConvention));
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="modelBuilder"></param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The table name, key column and jsonb converters all come from this one configuration
            // class.
            modelBuilder.ApplyConfiguration(new FrontProcessHandlerEntityConfiguration());
        }
    }
}
