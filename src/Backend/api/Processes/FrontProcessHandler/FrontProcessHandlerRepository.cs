/*
 * Gives the CRUD base repository FrontProcessHandlerConfig.Value and creates a new
 * FrontProcessHandlerContext on each call from the stored connection string.
 */
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;


namespace CRUD.Models.FrontProcessHandler
{
    /// <summary>
    /// Repository
    /// </summary>
    public class FrontProcessHandlerRepository : BaseCRUDSimpleRepository<FrontProcessHandlerEntity, long>
    {
        private readonly string _connection;
        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="connection"></param>
        public FrontProcessHandlerRepository(string connection): base(FrontProcessHandlerConfig.Value)
        {
            // The connection string is passed through ConnectionStrings.WithErrorDetail once here,
            // and every context created later reuses that result.
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        /// <summary>
        /// 
        /// </summary>
        public override DbContext CreateContext() => new FrontProcessHandlerContext(_connection);
    }
}
