// Stand-in for SQL Server and its client, System.Data.SqlClient, which can't be had here: only the
// members that XmlResourceResolver calls. The SQL runs on the SQLite file named by the connection
// string's Initial Catalog (plus ".db") in the working directory, through Mono.Data.Sqlite; Server
// and Integrated Security name the SQL Server that it stands in for.
using System.Data.Common;
using System.Data.SqlTypes;
using System.IO;
using System.Xml;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient {
    public class SqlConnection : IDisposable {
        internal SqliteConnection connection = new SqliteConnection();

        public SqlConnection(string connectionString) {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            object catalog;
            // Without a catalog the connection string stays empty, and Open fails as SQL Server's does.
            if (builder.TryGetValue("Initial Catalog", out catalog))
                connection.ConnectionString = "Data Source=" + catalog + ".db; FailIfMissing=True";
        }

        public void Open() {
            connection.Open();
        }

        public void Dispose() {
            connection.Dispose();
        }
    }

    public class SqlCommand {
        private SqliteCommand command;

        public SqlCommand(string cmdText, SqlConnection connection) {
            command = new SqliteCommand(cmdText, connection.connection);
        }

        public string CommandText {
            get {return command.CommandText;}
        }

        public SqliteParameterCollection Parameters {
            get {return command.Parameters;}
        }

        public SqlDataReader ExecuteReader() {
            return new SqlDataReader(command.ExecuteReader());
        }
    }

    public class SqlParameter {
        private SqliteParameter parameter;

        public SqlParameter(string parameterName, object value) {
            parameter = new SqliteParameter(parameterName, value);
        }

        public static implicit operator SqliteParameter(SqlParameter sqlParameter) {
            return sqlParameter.parameter;
        }
    }

    public class SqlDataReader {
        private SqliteDataReader reader;

        internal SqlDataReader(SqliteDataReader reader) {
            this.reader = reader;
        }

        public bool Read() {
            return reader.Read();
        }

        public object this[string name] {
            get {return reader[name];}
        }

        public SqlXml GetSqlXml(int i) {
            return new SqlXml(XmlReader.Create(new StringReader(reader.GetString(i))));
        }

        public void Close() {
            reader.Close();
        }
    }
}
