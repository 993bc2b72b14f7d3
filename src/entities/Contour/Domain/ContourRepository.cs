/*
 * Repository for contour entities with long keys, set up from ContourConfig.Value. It keeps one
 * error-detail connection string for new Npgsql connections and new ContourContext instances.
 */
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;


namespace CRUD.Models.Contour
{
    public class ContourRepository : BaseCRUDDapperSimpleRepository<ContourEntity, long>
    {
        private readonly string _connection;

        public ContourRepository(string connection) : base(ContourConfig.Value)
        {
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        /// <summary>
        /// Returns a fresh, unopened connection each time; the caller is responsible for disposing
        /// it.
        /// </summary>
        public override NpgsqlConnection CreateConnection()
        {
            return new NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            return new ContourContext(_connection);
        }
    }
}
