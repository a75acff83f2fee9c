// Stand-in for Mono.Data.Sqlite (Mono's SQLite ADO.NET provider, which Unity ships): hands on to the served
// Microsoft.Data.Sqlite package. The Mono types subclass its types, so they are System.Data's IDbConnection, IDbCommand
// and IDbDataParameter, and readers are IDataReader. What differs in Mono is bridged: its connection-string forms
// ("URI=file:path", "Data Source=path", "Version=3"), the SqliteCommand(SqliteConnection) constructor, and a null
// parameter value meaning SQL NULL.
using System;
using System.Collections.Generic;

namespace Mono.Data.Sqlite
{
    public class SqliteConnection : Microsoft.Data.Sqlite.SqliteConnection
    {
        public SqliteConnection() { }

        public SqliteConnection(string connectionString) : base(connectionString) { }

        public override string ConnectionString
        {
            get => base.ConnectionString;
            set => base.ConnectionString = ToMicrosoft(value);
        }

        public override SqliteCommand CreateCommand()
        {
            return new SqliteCommand(this) { CommandTimeout = DefaultTimeout };
        }

        // Mono's keywords to Microsoft.Data.Sqlite's: URI=file:path and Data Source=path give the file; Version, Password
        // and the other Mono-only settings are dropped; Read Only becomes Mode=ReadOnly.
        static string ToMicrosoft(string monoConnectionString)
        {
            if (string.IsNullOrEmpty(monoConnectionString)) return monoConnectionString;
            var parts = new List<string>();
            foreach (string raw in monoConnectionString.Split(';'))
            {
                string item = raw.Trim();
                if (item.Length == 0) continue;
                int eq = item.IndexOf('=');
                if (eq < 0) { parts.Add("Data Source=" + StripFileScheme(item)); continue; }
                string key = item.Substring(0, eq).Trim().ToLowerInvariant();
                string value = item.Substring(eq + 1).Trim();
                // Keys not listed here are dropped without error, so a Mono setting such as
                // FailIfMissing=True has no effect, while Microsoft.Data.Sqlite itself would throw
                // on an unknown keyword.
                switch (key)
                {
                    case "uri":
                    case "data source":
                    case "datasource":
                    case "filename":
                        parts.Add("Data Source=" + StripFileScheme(value));
                        break;
                    case "pooling":
                    case "mode":
                    case "cache":
                    case "foreign keys":
                    case "default timeout":
                        parts.Add(item);
                        break;
                    case "read only":
                        if (value.Equals("true", StringComparison.OrdinalIgnoreCase)) parts.Add("Mode=ReadOnly");
                        break;
                }
            }
            return string.Join(";", parts);
        }

        static string StripFileScheme(string path)
        {
            if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return path.Substring(7);
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return path.Substring(5);
            return path;
        }
    }

    public class SqliteCommand : Microsoft.Data.Sqlite.SqliteCommand
    {
        public SqliteCommand() { }
        public SqliteCommand(string commandText) : base(commandText) { }
        public SqliteCommand(SqliteConnection connection) { Connection = connection; }
        public SqliteCommand(string commandText, SqliteConnection connection) : base(commandText, connection) { }

        public override SqliteParameter CreateParameter()
        {
            return new SqliteParameter();
        }
    }

    public class SqliteParameter : Microsoft.Data.Sqlite.SqliteParameter
    {
        public SqliteParameter() { }

        public SqliteParameter(string parameterName, object value) : base(parameterName, value ?? DBNull.Value) { }

        // As in Mono, a null value is SQL NULL.
        public override object Value
        {
            get => base.Value;
            set => base.Value = value ?? DBNull.Value;
        }
    }
}
