// Stand-in for the Jet OLE DB provider (Microsoft.Jet.OLEDB.4.0 through System.Data.OleDb), which
// runs only on Windows: the members that Form1 calls, handed on to SQLite through Mono.Data.Sqlite
// on the file that the connection string names as its Data Source. The SQL runs as it is given,
// and "?" is bound by position, as OLE DB does.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public enum OleDbType { Date = 7 }

    public class OleDbConnection
    {
        internal readonly SqliteConnection sqlite;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string file = ((string)given["Data Source"]).Replace('\\', Path.DirectorySeparatorChar);
            sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, FailIfMissing = true }.ConnectionString);
        }

        public void Open()
        {
            sqlite.Open();
        }

        public void Close()
        {
            sqlite.Close();
        }
    }

    public class OleDbParameter
    {
        public object Value { get; set; }
    }

    /// <summary>
    /// The names are not kept: OLE DB binds parameters by their order alone.
    /// </summary>
    public class OleDbParameterCollection
    {
        internal readonly List<OleDbParameter> list = new List<OleDbParameter>();

        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            OleDbParameter parameter = new OleDbParameter { Value = value };
            list.Add(parameter);
            return parameter;
        }

        public OleDbParameter Add(string parameterName, OleDbType oleDbType)
        {
            return AddWithValue(parameterName, null);
        }
    }

    public class OleDbCommand
    {
        public OleDbCommand()
        {
        }

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public OleDbConnection Connection { get; set; }

        public string CommandText { get; set; }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = new SqliteCommand(CommandText, Connection.sqlite))
            {
                foreach (OleDbParameter parameter in Parameters.list)
                    command.Parameters.Add(new SqliteParameter { Value = parameter.Value });
                return command.ExecuteNonQuery();
            }
        }
    }
}
