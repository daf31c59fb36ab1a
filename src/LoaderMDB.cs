/*
 * Reads tables from a Jet database file over OLE DB and turns the rows into DataTables,
 * registration lists or strings. The constructor builds the connection string from a file path.
 * The query methods build a SQL string and pass it to LoadData or to an adapter of their own, and
 * the adapter opens and closes the shared connection around each fill. HasTable instead opens that
 * connection itself to read the schema and closes it in finally. Static helpers turn a column
 * value into text by its runtime type and map -1 to true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using System.Text;

namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    public class LoaderMDB
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created with no connection string; the constructor fills it in. Every query here runs on
        /// this one instance, and AccessConnection hands the same instance to callers.
        /// </summary>
        private OleDbConnection _accessConnection = new OleDbConnection();

        public OleDbConnection AccessConnection
        {
            get { return _accessConnection; }
        }

        /// <summary>
        /// Replaced on every LoadData call, so only the adapter from the most recent load is kept.
        /// </summary>
        private OleDbDataAdapter accessDataAdapter = null;
        private string dataSourceFile = "";

        public LoaderMDB(String dataSourceFile)
        {
            string provider = "Microsoft.Jet.OLEDB.4.0";

            // The space after "Data Source=" becomes part of the connection string.
            _accessConnection.ConnectionString = String.Format(@"Provider={0};Data Source= {1}", provider, dataSourceFile);
            this.dataSourceFile = dataSourceFile;
        }

        public DataTable LoadDataTable(String tableName, string orderBy)
        {
            // Both arguments are inserted verbatim, so ("Reg", "name") gives "SELECT * FROM Reg
            // ORDER BY name".
            string sql = String.Format("SELECT * FROM {0} ORDER BY {1}", tableName, orderBy);
            DataSet dSet = LoadData(sql, tableName);
            // The table can be found under tableName because LoadData maps the adapter's default
            // "Table" to that name.
            DataTable dataTable = dSet.Tables[tableName];
            return dataTable;
        }

        /// <summary>
        /// Grab Reg in form of their visual id and name
        /// </summary>
        /// <param name="iFilter"></param>
        /// <param name="groupBy"></param>
        /// <param name="orderBy"></param>
        /// <returns></returns>
        public List<ListRegistration> LoadRegList(string iFilter, string groupBy, string orderBy)
        {
            // This is only the name of the table in the DataSet. The query itself reads from reg.
            string tableName = "Reg";
            StringBuilder sql = new StringBuilder("SELECT reg.RegId, reg.name ");

            // A groupBy value adds a join to headlines on reg.<groupBy> = head.fieldvalue. For
            // example, groupBy "area" with orderBy "name" and no filter gives "... FROM reg reg ,
            // headlines head WHERE (reg.area=head.fieldvalue) ORDER BY reg.area ,reg.name".
            if (!String.IsNullOrWhiteSpace(groupBy))
            {
                sql.Append(String.Format(" ,reg.{0}", groupBy));
                sql.Append(" ,head.headline");
            }

            sql.Append(" FROM reg reg ");

            if (!String.IsNullOrWhiteSpace(groupBy))
            {
                sql.Append(", headlines head");
            }

            if (!String.IsNullOrWhiteSpace(iFilter))
            {
                // iFilter is inserted as raw SQL. The join condition is then added with AND, so it
                // applies together with the filter.
                sql.Append(" WHERE " + iFilter);

                if (!String.IsNullOrWhiteSpace(groupBy))
                    sql.Append(String.Format(" AND (reg.{0}=head.fieldvalue) ", groupBy));
            }
            else
            {
                if (!String.IsNullOrWhiteSpace(groupBy))
                    sql.Append(String.Format(" WHERE (reg.{0}=head.fieldvalue) ", groupBy));
            }
            if (!String.IsNullOrWhiteSpace(groupBy))
            {
                sql.Append(String.Format(" ORDER BY reg.{0} ", groupBy));
                if (!String.IsNullOrWhiteSpace(orderBy))
                {
                    sql.Append(String.Format(" ,reg.{0}", orderBy));
                }
            }
            else
            {
                if (!String.IsNullOrWhiteSpace(orderBy))
                {
                    // Without grouping, orderBy is used without the reg. prefix, unlike the
                    // grouped branch.
                    sql.Append(String.Format(" ORDER BY {0}", orderBy));
                }
            }
            DataSet dSet = LoadData(sql.ToString(), tableName);
            DataTable dataTable = dSet.Tables[tableName];

            List<ListRegistration> regListText = new List<ListRegistration>();
            // The conversion is picked once per call from the RegId column type. Int16 widens to
            // int, Double is cast and truncated toward zero (12.9 becomes 12), and any other type
            // throws.
            Type t = dataTable.Columns["RegId"].DataType;
            foreach (System.Data.DataRow Row in dataTable.AsEnumerable())
            {
                ListRegistration e;
                if (t.Name.Equals("Int32", StringComparison.CurrentCultureIgnoreCase))
                {
                    e = new ListRegistration(Row.Field<int>("RegId"), Row.Field<string>("name"));
                }
                else if (t.Name.Equals("Int16", StringComparison.CurrentCultureIgnoreCase))
                {
                    e = new ListRegistration(Row.Field<short>("RegId"), Row.Field<string>("name"));
                }
                else if (t.Name.Equals("Double", StringComparison.CurrentCultureIgnoreCase))
                {
                    e = new ListRegistration((int)Row.Field<double>("RegId"), Row.Field<string>("name"));
                }
                else
                {
                    throw new Exception(string.Format("RegId in mdb is of unexpected type {0}", t.Name));
                }

                if (!String.IsNullOrWhiteSpace(groupBy))
                {
                    // The headline column exists only when groupBy was given, so it is read only
                    // in that case.
                    e.Group = Row.Field<string>("headline");
                }

                regListText.Add(e);
            }

            return regListText;
        }

        public DataTable LoadDataTable(String tableName)
        {
            string sql = String.Format("SELECT * FROM {0}", tableName);
            DataSet dSet = LoadData(sql, tableName);
            DataTable dataTable = dSet.Tables[tableName];
            return dataTable;
        }

        public bool HasTable(String tableName)
        {
            bool retVal = false;
            try
            {
                DataSet dBase = new DataSet();
                dBase.EnforceConstraints = false;
                dBase.BeginInit();

                try
                {
                    _accessConnection.Open();
                    // The restriction array keeps only rows whose type is TABLE, which leaves out
                    // views and system tables. Names are compared ignoring case.
                    DataTable schemaTable = _accessConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables,
                        new object[] { null, null, null, "TABLE" });

                    foreach (DataRow row in schemaTable.Rows)
                    {
                        string tblName = row["TABLE_NAME"].ToString();
                        if (tableName.Equals(tblName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            retVal = true;
                            break;
                        }
                    }
                }
                catch (OleDbException eSQL)
                {
                    _logger.ErrorException(eSQL.Message, eSQL);
                }
                finally
                {
                    dBase.EnforceConstraints = true;
                    // Runs on every path, including after the loop breaks on a match, so the
                    // shared connection is always left closed.
                    _accessConnection.Close();
                }
            }
            catch (OleDbException eSQL)
            {
                _logger.ErrorException(eSQL.Message, eSQL);
            }
            return retVal;
        }

        public DataSet LoadData(String SelectString, String table)
        {
            DataSet dataSet = null;
            try
            {
                dataSet = new DataSet();
                accessDataAdapter = new OleDbDataAdapter();
                OleDbCommand accessSelectCommand = new OleDbCommand();

                accessSelectCommand.CommandText = SelectString;
                accessSelectCommand.Connection = _accessConnection;
                accessDataAdapter.SelectCommand = accessSelectCommand;

                // Renames the adapter's default "Table" result to the caller's table name, so
                // callers can read dataSet.Tables[table].
                accessDataAdapter.TableMappings.AddRange(new DataTableMapping[] {
                    new DataTableMapping("Table", table)});

                // Creates the table with the source column types and key before Fill adds the rows
                // into that same table.
                accessDataAdapter.FillSchema(dataSet, SchemaType.Source, table);

                accessDataAdapter.Fill(dataSet);
            }
            catch (OleDbException eSQL)
            {
                _logger.ErrorException("OleDB Exception", eSQL);
                // The error is logged and then rethrown, so callers still see the failure. Other
                // exception types pass through without being logged.
                throw;
            }
            return dataSet;
        }

        public DataTable FillSimpleDataTable(DataTable dataTbl, String thmName)
        {
            try
            {
                OleDbCommand accessSelectCommand = new OleDbCommand();
                OleDbDataAdapter accessDataAdapter = new OleDbDataAdapter();
                using (accessSelectCommand)
                using (accessDataAdapter)
                {
                    // A null thmName becomes an empty string, and embedded double quotes are
                    // doubled (a"b becomes "a""b"). Every row gets thmName as a constant column.
                    accessSelectCommand.CommandText = String.Format(
                        "SELECT regid,TRIM(name) as name,x,y,\"{0}\" as thmName FROM {1}", (thmName ?? "").Replace("\"", "\"\""), "reg");
                    accessSelectCommand.Connection = _accessConnection;
                    accessDataAdapter.SelectCommand = accessSelectCommand;
                    // Appends to the caller's table instead of replacing it, and returns that same
                    // instance.
                    accessDataAdapter.Fill(dataTbl);
                }
            }
            catch (OleDbException eSQL)
            {
                // The error is logged and swallowed, so the caller gets dataTbl as it stands,
                // possibly only partly filled.
                _logger.ErrorException("OleDB Exception", eSQL);
            }
            return dataTbl;
        }

        public static string FieldByName(string fieldName, DataRow dataRow)
        {
            _logger.Trace("Start");
            string fieldVal;
            DataColumn column = dataRow.Table.Columns[fieldName];
            // Returns null when the column is missing. A present column with an unexpected type
            // returns an empty string instead.
            if (column == null)
            {
                return null;
            }
            else
            {
                Type t = column.DataType;
                if (t.Name.Equals("String", StringComparison.CurrentCultureIgnoreCase))
                {
                    // The type is matched by its short name. A DBNull string gives null, while a
                    // DBNull numeric gives an empty string, because ToString on an empty nullable
                    // returns "".
                    fieldVal = dataRow.Field<string>(fieldName);
                }
                else if (t.Name.Equals("Int32", StringComparison.CurrentCultureIgnoreCase))
                {
                    fieldVal = dataRow.Field<int?>(fieldName).ToString();
                }
                else if (t.Name.Equals("Int16", StringComparison.CurrentCultureIgnoreCase))
                {
                    fieldVal = dataRow.Field<Int16?>(fieldName).ToString();
                }
                else if (t.Name.Equals("Double", StringComparison.CurrentCultureIgnoreCase))
                {
                    fieldVal = dataRow.Field<Double?>(fieldName).ToString();
                }
                else if (t.Name.Equals("Decimal", StringComparison.CurrentCultureIgnoreCase))
                {
                    fieldVal = dataRow.Field<Decimal?>(fieldName).ToString();
                }
                else
                {
                    // Types not listed here, such as DateTime or Boolean, are logged as errors and
                    // become "".
                    _logger.Error("Not expected type:" + t.Name);
                    fieldVal = "";
                }

                _logger.Trace("Start");
                return fieldVal;
            }
        }

        public static bool intToBool(int i)
        {
            // Only -1 gives true, so 1 or any other value gives false.
            bool v = false;
            if (i == -1)
            {
                v = true;
            }
            return v;
        }

        public static bool StringToBool(int i)
        {
            // Applies the same -1 rule as intToBool and takes an int, not a string.
            bool v = false;
            if (i == -1)
            {
                v = true;
            }
            return v;
        }
    }
}
