/*
 * Stand-in for System.Data.OleDb with the Jet OLE DB provider, which runs on Windows only: the
 * file that the connection string's Data Source names is opened as a SQLite database through
 * Microsoft.Data.Sqlite, and results come back as Jet gives them (Int32, Int16, Double, Decimal and
 * String columns; table.column where the tables of a join share a column name; double-quoted
 * string literals; every failure as OleDbException).
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbException : DbException
    {
        public OleDbException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = Guid.NewGuid();
    }

    public class OleDbConnection
    {
        private const int SQLITE_DBCONFIG_DQS_DML = 1013;

        public string ConnectionString { get; set; }

        internal SqliteConnection Connection { get; private set; }

        public ConnectionState State
        {
            get { return Connection == null ? ConnectionState.Closed : ConnectionState.Open; }
        }

        /// <summary>
        /// Opens an existing database file only: a missing file is an error, not a new database.
        /// </summary>
        public void Open()
        {
            try
            {
                var settings = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
                var sqlite = new SqliteConnectionStringBuilder
                {
                    DataSource = settings["Data Source"].ToString().Trim(),
                    Mode = SqliteOpenMode.ReadWrite,
                    Pooling = false
                };
                var connection = new SqliteConnection(sqlite.ToString());
                connection.Open();
                int enabled;
                SQLitePCL.raw.sqlite3_db_config(connection.Handle, SQLITE_DBCONFIG_DQS_DML, 1, out enabled);
                Connection = connection;
            }
            catch (Exception e) when (!(e is OleDbException))
            {
                throw new OleDbException(e.Message, e);
            }
        }

        public void Close()
        {
            if (Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }
        }

        /// <summary>
        /// A TABLE_NAME row for each table of the database; the one schema that is asked for.
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            var command = new OleDbCommand
            {
                CommandText = "SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'table'",
                Connection = this
            };
            return command.ExecuteTable();
        }
    }

    public class OleDbCommand : IDisposable
    {
        public string CommandText { get; set; }

        public OleDbConnection Connection { get; set; }

        /// <summary>
        /// Runs the command into a table whose columns carry the types that Jet gives; a closed
        /// connection is opened for the run and closed again.
        /// </summary>
        internal DataTable ExecuteTable()
        {
            bool opened = Connection.State == ConnectionState.Closed;
            if (opened)
            {
                Connection.Open();
            }
            try
            {
                using (SqliteCommand command = Connection.Connection.CreateCommand())
                {
                    command.CommandText = CommandText;
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        return ReadTable(reader);
                    }
                }
            }
            catch (Exception e) when (!(e is OleDbException))
            {
                throw new OleDbException(e.Message, e);
            }
            finally
            {
                if (opened)
                {
                    Connection.Close();
                }
            }
        }

        private static DataTable ReadTable(SqliteDataReader reader)
        {
            DataTable schema = reader.GetSchemaTable();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }

            var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            var table = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = names[i];
                object baseTable = schema.Rows[i]["BaseTableName"];
                if (names.Count(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) > 1 && !(baseTable is DBNull))
                {
                    name = baseTable + "." + name;
                }
                object sample = rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull));
                table.Columns.Add(name, JetType(schema.Rows[i]["DataTypeName"] as string, sample));
            }
            foreach (object[] values in rows)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (!(values[i] is DBNull))
                    {
                        values[i] = Convert.ChangeType(values[i], table.Columns[i].DataType, CultureInfo.InvariantCulture);
                    }
                }
                table.Rows.Add(values);
            }
            return table;
        }

        /// <summary>
        /// The type Jet gives a column of the declared type, by SQLite's own rules for reading a
        /// declared type; a column without one, such as an expression, takes its value's type.
        /// </summary>
        private static Type JetType(string declared, object sample)
        {
            string type = (declared ?? "").ToUpperInvariant();
            if (type.Contains("SMALLINT"))
                return typeof(short);
            if (type.Contains("INT"))
                return typeof(int);
            if (type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT") || type.Contains("MEMO"))
                return typeof(string);
            if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB"))
                return typeof(double);
            if (type.Contains("DEC") || type.Contains("NUMERIC") || type.Contains("CURRENCY") || type.Contains("MONEY"))
                return typeof(decimal);
            if (sample is long)
                return typeof(int);
            return sample == null ? typeof(string) : sample.GetType();
        }

        public void Dispose()
        {
        }
    }

    public class OleDbDataAdapter : DataAdapter
    {
        public OleDbCommand SelectCommand { get; set; }

        public override int Fill(DataSet dataSet)
        {
            using (var reader = new DataTableReader(SelectCommand.ExecuteTable()))
            {
                return Fill(dataSet, "Table", reader, 0, 0);
            }
        }

        public int Fill(DataTable dataTable)
        {
            using (var reader = new DataTableReader(SelectCommand.ExecuteTable()))
            {
                return Fill(new[] { dataTable }, reader, 0, 0);
            }
        }

        public DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType, string srcTable)
        {
            using (var reader = new DataTableReader(SelectCommand.ExecuteTable()))
            {
                return FillSchema(dataSet, schemaType, srcTable, reader);
            }
        }
    }
}
