/*
 * Gives access to theme registrations. Registration wraps one row of a reg DataTable, found by its
 * regid, and reads its fields by name through LoaderMDB.FieldByName. ExternFieldByName follows a
 * key in that row into another table of the theme database and keeps each looked-up table per
 * instance for later calls. RegistrationList holds a theme and a template, and fills its item list
 * from Theme.LoadListRegistration.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Data.OleDb;
using System.Data;


using NLog;

namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    /// <summary>
    /// Holds one reg row with its column collection; the theme supplies the database for external
    /// lookups. RegId and Theme have public setters, but changing them does not look up _dataRow
    /// again.
    /// </summary>
    public class Registration
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private int m_regId;
        private Theme _theme;
        private System.Data.DataRow m_dataRow;
        /// <summary>
        /// Cache of external lookups keyed by "table.keyfield", created on first use.
        /// </summary>
        private Dictionary<string, System.Data.DataTable> m_externalDataRows;
        private System.Data.DataColumnCollection m_dataColumns;

        public int RegId { get => m_regId; set => m_regId = value; }
        public Theme Theme { get => _theme; set => _theme = value; }
        private System.Data.DataRow _dataRow { get => m_dataRow; set => m_dataRow = value; }
        private Dictionary<string, System.Data.DataTable> _externalDataRows { get => m_externalDataRows; set => m_externalDataRows = value; }
        private System.Data.DataColumnCollection _dataColumns { get => m_dataColumns; set => m_dataColumns = value; }

        /// <summary>
        /// Rejects regId 0, then finds the row whose regid equals regId. _dataColumns must be set
        /// before FieldType runs, because FieldType reads it. Enumerable.First throws
        /// InvalidOperationException when no row matches.
        /// </summary>
        public Registration(System.Data.DataTable table, int regId, Theme theme)
        {
            if(regId == 0) throw new ArgumentException("RowId is not set");

            _dataColumns = table.Columns;
            RegId = regId;
            Theme = theme;

            Type fieldType = FieldType("regid");
            // A Double regid column is compared as a double; any other type is read with
            // Field<int>, which throws InvalidCastException unless the column holds int values.
            if (fieldType.Name.Equals("Double", StringComparison.CurrentCultureIgnoreCase))
            {
                _dataRow = table.AsEnumerable().First(x => x.Field<Double>("regid") == this.RegId);
            }
            else
            {
                _dataRow = table.AsEnumerable().First(x => x.Field<int>("regid") == this.RegId);
            }
        }




        public string FieldByName(string fieldName)
        {
            return LoaderMDB.FieldByName(fieldName, _dataRow);
        }

        /// <summary>
        /// Throws when the column is missing instead of returning null, so callers can use the
        /// result directly.
        /// </summary>
        public Type FieldType(string FieldName)
        {
            _logger.Trace("Start");
            if (_dataColumns[FieldName] == null)
            {
                throw new Exception( string.Format( "Field with name {0} does not exist in reg table.", FieldName ));
            }

            Type t = _dataColumns[FieldName].DataType;
            _logger.Trace("End");
            return t;
        }

        public string GetName()
        {
            return FieldByName("NAME");
        }

        public string RefName()
        {
            return FieldByName("REFNAME");
        }

        public string Template()
        {
            return FieldByName("TEMPLATE");
        }

        /// <summary>
        /// Returns fieldName from the first row of tableName whose keyFieldName equals this
        /// registration's own keyFieldName value, or null when no row matches. E.g. ("Ports",
        /// "PortId", "Name") queries Ports once and stores the result under "Ports.PortId"; later
        /// calls for other fields of the same pair reuse it without a query.
        /// </summary>
        public string ExternFieldByName(string tableName, string keyFieldName, string fieldName)
        {
            _logger.Trace("Start");
            string resultString = "";

            string tableNameAndKeyField = tableName + "." + keyFieldName;

            DataTable externalRow = null;

            if(_externalDataRows == null)
            {
                 _externalDataRows = new Dictionary<string, System.Data.DataTable>();
            }    

            if (!_externalDataRows.TryGetValue(tableNameAndKeyField, out externalRow))
            {
                String KeyDataString = FieldByName(keyFieldName);

                int KeyDataInt;
                // An integer key is compared unquoted; any other text is quoted, with its single
                // quotes doubled.
                bool IsInteger = Int32.TryParse(KeyDataString, out KeyDataInt);
                StringBuilder sql = new StringBuilder(String.Format("SELECT * FROM {0} ", tableName));

                if (IsInteger)
                {
                    sql.AppendFormat("WHERE ({0} = {1})", keyFieldName, KeyDataString);
                }
                else
                {
                    sql.AppendFormat("WHERE ({0} = '{1}')", keyFieldName, KeyDataString == null ? null : KeyDataString.Replace("'", "''"));
                }


                DataSet externalData = Theme.ThemeDatabase.LoadData(sql.ToString(), tableName);
                externalRow = externalData.Tables[tableName];
                _externalDataRows.Add(tableNameAndKeyField, externalRow);
            }
            // Empty results are cached as well, so a key with no match keeps returning null
            // without another query.
            resultString = externalRow.Rows.Count > 0 ? LoaderMDB.FieldByName(fieldName, externalRow.Rows[0]) : null;
            _logger.Trace("End");
            return resultString;
        }
    }



    /// <summary>
    /// Thin holder: LoadRegistration replaces RegistrationItems with whatever
    /// Theme.LoadListRegistration returns for the given filter, grouping and ordering, and returns
    /// the same list.
    /// </summary>
    public class RegistrationList
    {
        private List<ListRegistration> m_registrationItems;
        private Theme _theme;
        private string _template;

        public List<ListRegistration> RegistrationItems { get => m_registrationItems; set => m_registrationItems = value; }
        public Theme Theme { get => _theme; set => _theme = value; }
        public string Template { get => _template; set => _template = value; }

        public RegistrationList(Theme theme, string template)
        {
            Theme = theme;
            Template = template;
        }

        public List<ListRegistration> LoadRegistration(string iFilter, string groupBy, string orderBy)
        {
            this.RegistrationItems = Theme.LoadListRegistration(iFilter, groupBy, orderBy);
            return this.RegistrationItems;
        }
    }
}
