/*
 * Binds the issue link model to PostgreSQL: the base repository gets IssueLinkConfig.Value, and
 * both factory methods build from one stored connection string.
 */
using System.Linq.Expressions;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using Microsoft.EntityFrameworkCore;
using Npgsql;

using CRUD.Models.IssueLink;

namespace  CRUD.Models.IssueLink
{

	public class IssueLinkRepository : BaseCRUDDapperSimpleRepository<IssueLinkEntity, long>
	{
	    private readonly string _connection;

	    public IssueLinkRepository(string connection) : base(IssueLinkConfig.Value)
	    {
	        // The string is stored after WithErrorDetail, and that stored form is what every
	        // connection and context created here receives.
	        _connection = connection.WithErrorDetail();
	    }

	    public override NpgsqlConnection CreateConnection()
	    {
	        return new NpgsqlConnection(_connection);
	    }

	    public override DbContext CreateContext()
        {
            return new IssueLinkContext(_connection);
        }
    }
}
