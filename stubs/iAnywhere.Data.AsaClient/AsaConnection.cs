// A stand-in replacement for the SQL Anywhere client, for running here: the work goes to SQLite.
using System;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace iAnywhere.Data.AsaClient
{
    /// <summary>
    /// A connection to the database file that the connection string's Data Source names.
    /// The file must exist, as a database must for a server; other keys (POOLING, ...) are ignored.
    /// </summary>
    public class AsaConnection : IDisposable
    {
        internal SqliteConnection Sqlite;

        public AsaConnection(string connectionString)
        {
            try
            {
                var parsed = new DbConnectionStringBuilder { ConnectionString = connectionString };
                object file;
                if (!parsed.TryGetValue("Data Source", out file))
                    throw new ArgumentException("В строке подключения нет Data Source: " + connectionString);
                var sqlite = new SqliteConnectionStringBuilder { DataSource = (string)file, FailIfMissing = true };
                Sqlite = new SqliteConnection(sqlite.ConnectionString);
            }
            catch (Exception ex)
            {
                throw new AsaException(ex.Message, ex);
            }
        }

        public void Open()
        {
            try
            {
                Sqlite.Open();
            }
            catch (Exception ex)
            {
                throw new AsaException(ex.Message, ex);
            }
        }

        public void Close()
        {
            Sqlite.Close();
        }

        public void Dispose()
        {
            Sqlite.Dispose();
        }
    }
}
