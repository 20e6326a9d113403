/*
 * Pairs a raw SQL string with its parameters and runs it through the context's Database.SqlQuery.
 */
using BiPortal.Models;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.Objects;
using System.Linq;

namespace BiPortal.Classes.Queries
{
    public class ParamSqlQuery
    {
        internal String Query { get; set; } = "";
        internal List<SqlParameter> SqlParams { get; private set; } = new List<SqlParameter>();

        internal System.Data.Entity.Infrastructure.DbRawSqlQuery<T> Execute<T>(BiPortalDbContext db)
        {
            if (this.SqlParams.Count == 0)
            {
                return db.Database.SqlQuery<T>(Query);
            }
            else
                return db.Database.SqlQuery<T>(Query, SqlParams.ToArray());
        }

        internal IEnumerable<string> AddParameters<T>(List<T> parameters)
        {
            for (var i = 0; i < parameters.Count; i++)
            {
                SqlParams.Add(new SqlParameter($"@p{i}", parameters[i]));
            }
            return SqlParams.Select(item => item.ParameterName);
        }
    }
}
