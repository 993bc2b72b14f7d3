/*
 * Gives the simple CRUD base repository its model settings from CRUDModelConfig.Value. Each call
 * creates a new CRUDModelContext.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using SAL.Schema;
using System.Linq.Expressions;

namespace CRUD.Models.CRUDModel
{
    public class CRUDModelRepository : BaseCRUDSimpleRepository<CRUDModelEntity, long>
    {
        private readonly string _connection;

        public CRUDModelRepository(string connection) : base(CRUDModelConfig.Value)
        {
            // The string passed through WithErrorDetail is computed once here and reused by every
            // context.
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        public override DbContext CreateContext()
        {
            return new CRUDModelContext(_connection);
        }
    }
}
