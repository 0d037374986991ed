// A stand-in replacement for the SQL Anywhere client, for running here: the work goes to SQLite.
using System.Collections.Generic;

namespace iAnywhere.Data.AsaClient
{
    /// <summary>
    /// SQL Anywhere column types the code names. SQLite stores by value, so the type only documents the parameter.
    /// </summary>
    public enum AsaDbType
    {
        Integer,
        VarChar,
        LongVarchar,
        TimeStamp
    }

    /// <summary>
    /// A value for one '?' of the command; '?' marks are bound by position, the name is not used.
    /// </summary>
    public class AsaParameter
    {
        public string ParameterName { get; set; }
        public AsaDbType AsaDbType { get; set; }
        public object Value { get; set; }

        public AsaParameter(string parameterName, AsaDbType dbType)
        {
            ParameterName = parameterName;
            AsaDbType = dbType;
        }
    }

    public class AsaParameterCollection
    {
        internal readonly List<AsaParameter> Items = new List<AsaParameter>();

        public AsaParameter Add(AsaParameter parameter)
        {
            Items.Add(parameter);
            return parameter;
        }
    }
}
