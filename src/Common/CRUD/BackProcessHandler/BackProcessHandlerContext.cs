/*
 * Defines the Entity Framework Core context for back-process handler rows, exposing them through
 * one set and applying the shared entity configuration when the model is built.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Npgsql;
using System.Data.Common;

namespace CRUD.BackProcessHandler
{
    public class BackProcessHandlerContext : DbContext
    {
        #region Properties

        public DbSet<BackProcessHandlerEntity> BackProcessHandlerCollection { get; set; }

        #endregion

        #region Builder

        public BackProcessHandlerContext(DbContextOptions<BackProcessHandlerContext> options) : base(options)
        {
        }

        /// <summary>
        /// Builds PostgreSQL options from a raw connection string with lower-case column naming, so
        /// the repository can create contexts without dependency injection.
        /// </summary>
        public BackProcessHandlerContext(string connection) : this(new DbContextOptionsBuilder<BackProcessHandlerContext>()
            .UseNpgsql(connection)
            .UseLowerCaseNamingConvention()
            .Options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new BackProcessHandlerEntityConfiguration());
        }

        #endregion
    }
}
