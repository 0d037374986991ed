// A stand-in replacement for the SQL Anywhere client, for running here: the work goes to SQLite.
using System;

namespace iAnywhere.Data.AsaClient
{
    /// <summary>
    /// Every failure of the client (connection, SQL, parameters) comes out as this exception.
    /// </summary>
    public class AsaException : Exception
    {
        public AsaException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
