// A stand-in replacement for the SQL Anywhere client, for running here: the work goes to SQLite.
using System;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace iAnywhere.Data.AsaClient
{
    /// <summary>
    /// Runs the SQL it is given on SQLite. The SQL Anywhere forms SQLite lacks are rewritten:
    /// "select first ..." becomes "select ... limit 1", isnull(a, b, ...) becomes coalesce(a, b, ...).
    /// Integers come back as Int32 when they fit, as from an SQL Anywhere integer column.
    /// </summary>
    public class AsaCommand
    {
        static readonly Regex SelectFirst = new Regex(@"^\s*select\s+first\s+", RegexOptions.IgnoreCase);
        static readonly Regex IsNull = new Regex(@"\bisnull\s*\(", RegexOptions.IgnoreCase);

        public string CommandText { get; set; }
        public AsaConnection Connection { get; set; }
        public AsaParameterCollection Parameters { get; } = new AsaParameterCollection();

        public object ExecuteScalar()
        {
            return Run(c => ToAsa(c.ExecuteScalar()));
        }

        public int ExecuteNonQuery()
        {
            return Run(c => c.ExecuteNonQuery());
        }

        T Run<T>(Func<SqliteCommand, T> execute)
        {
            try
            {
                using (var command = new SqliteCommand(ToSqlite(CommandText), Connection.Sqlite))
                {
                    foreach (var p in Parameters.Items)
                        command.Parameters.Add(new SqliteParameter { Value = p.Value ?? DBNull.Value });
                    return execute(command);
                }
            }
            catch (Exception ex)
            {
                throw new AsaException(ex.Message, ex);
            }
        }

        static string ToSqlite(string sql)
        {
            sql = IsNull.Replace(sql, "coalesce(");
            if (SelectFirst.IsMatch(sql))
                sql = SelectFirst.Replace(sql, "select ", 1).TrimEnd().TrimEnd(';') + " limit 1";
            return sql;
        }

        static object ToAsa(object value)
        {
            if (value is long l && l >= int.MinValue && l <= int.MaxValue)
                return (int)l;
            return value;
        }
    }
}
