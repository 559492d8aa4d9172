/*
 * Maps one Exception to a DbError value; IDbConnectionContext exposes the same call.
 */
using System;
using ValdaTec.Models.DataStorage.Local.Database.Connection;

namespace ValdaTec.Abstract.DataStorage.Local.Database.Connection
{
    public interface IDbErrorMapper
    {
        DbError MapError(Exception exception);
    }
}
