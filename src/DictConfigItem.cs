/*
 * Describes one dictionary pulled from an ODBC source. It holds the connection string, a query or
 * table, the columns for id, value, description, parent id and modification date, and sync
 * bookkeeping. The XElement constructor checks and reads the settings that DictConfig passes in,
 * and ToXElement writes them back in the same shape. GetSQL builds the statement text; GetData
 * runs it to produce DictItem rows, and TestSQL runs it only to count rows. GetNextSync adds
 * SyncInterval to LastSync for the parent's scheduling.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TelmeNo
{
    public class DictConfigItem
    {
        /// <summary>
        /// Format used to write LastSync to XML and in ToString. Reading goes through
        /// DateTime.TryParse.
        /// </summary>
        public const string DateString = "yyyy-MM-dd HH:mm:ss";

        public DictConfig Parent { get; set; }
        public const string TagTitle = "title";
        public const string TagODBCConn = "odbcconn";
        public const string TagQuery = "query";
        public const string TagIdCol = "id";
        public const string TagValueCol = "name";
        public const string TagDescCol = "desc";
        public const string TagSortByCol = "sortby";
        public const string TagModifDateCol = "modified";
        public const string TagIDParCol = "parentid";
        public const string TagLastSync = "lastsync";
        public const string TagSyncInterval = "syncinterval";
        public const string TagLastSyncInfo = "lastsyncinfo";
        public const string TagQueryType = "querytype";

        public static TimeSpan Second = new TimeSpan(0, 0, 1);
        public static TimeSpan Minute = new TimeSpan(0, 1, 0);
        public static TimeSpan Hour = new TimeSpan(1, 0, 0);
        public static TimeSpan Day = new TimeSpan(1, 0, 0, 0);

        public string Title { get; set; }
        public string ODBCConn { get; set; }
        public QueryType DictQueryType { get; set; }
        public string Query { get; set; }
        public string IDCol { get; set; }
        public string ValueCol { get; set; }
        public string DescCol { get; set; }
        public string SortByCol { get; set; }
        public string ModifDateCol { get; set; }
        public string IDParCol { get; set; }
        public DateTime LastSync { get; set; }
        public TimeSpan SyncInterval { get; set; }
        public string LastSyncInfo { get; set; }

        /// <summary>
        /// Table means Query holds a table name and GetSQL builds the SELECT around it. SQLQuery
        /// means Query is the complete statement and is used as written.
        /// </summary>
        public enum QueryType { Table, SQLQuery }

        /// <summary>
        /// Builds an item with defaults. If the parent already has an item with the same title and
        /// a LastSync later than DateTime.MinValue, that sync time is carried over, so the date
        /// filter continues from it. The new item is not added to parent.Dictionaries.
        /// </summary>
        public DictConfigItem(DictConfig parent, string title)
        {
            if (parent == null) throw new Exception("DictConfigItem: unspecified parent DictConfig");
            Parent = parent;
            Title = title;
            // Optional columns start empty. GetSQL and GetData treat an empty column as not
            // configured.
            SortByCol = DescCol = ModifDateCol = IDParCol = "";

            DictConfigItem oldDi = Parent.Dictionaries.Find(d => d.Title == Title);
            if (oldDi != null && oldDi.LastSync > DateTime.MinValue) LastSync = oldDi.LastSync;
            else LastSync = new DateTime(1900, 1, 1);
            SyncInterval = Hour;
        }
        /// <summary>
        /// Defaults are set before any check, so a missing or unparsable optional node leaves a
        /// usable value. Title, odbcconn, query, id and name must be present and non-empty, or the
        /// constructor throws. DictConfig catches that exception for each item.
        /// </summary>
        public DictConfigItem(DictConfig parent, XElement el)
        {
            SortByCol = DescCol = ModifDateCol = IDParCol = "";
            LastSync = new DateTime(1900, 1, 1);
            SyncInterval = Hour;

            if (parent == null) throw new Exception("DictConfigItem: unspecified parent DictConfig");
            if (el == null) throw new Exception("DictConfigItem: unspecified XElement to read from");

            Parent = parent;
            XElement elTitle = el.Element(TagTitle);
            if (elTitle == null) throw new Exception("DictConfigItem: No node \"title\"");
            Title = elTitle.Value;
            if (string.IsNullOrEmpty(Title)) throw new Exception("DictConfigItem: Name of SOLVEREN dictionary must be specified.");

            XElement elODBC = el.Element(TagODBCConn);
            if (elODBC == null) throw new Exception("DictConfigItem: No node \"odbcconn\"");
            ODBCConn = elODBC.Value;
            if (string.IsNullOrEmpty(ODBCConn)) throw new Exception("DictConfigItem: ODBC connection string must be specified.");

            XElement elQuery = el.Element(TagQuery);
            if (elQuery == null) throw new Exception("DictConfigItem: No node \"query\"");
            Query = elQuery.Value;
            if (string.IsNullOrEmpty(Query)) throw new Exception("DictConfigItem: ODBC Query must be specified.");

            XElement elIdCol = el.Element(TagIdCol);
            if (elIdCol == null) throw new Exception("DictConfigItem: No node \"id\"");
            IDCol = elIdCol.Value;
            if (string.IsNullOrEmpty(IDCol)) throw new Exception("DictConfigItem: Column with external id must be specified.");

            XElement elValueCol = el.Element(TagValueCol);
            if (elValueCol == null) throw new Exception("DictConfigItem: No node \"name\"");
            ValueCol = elValueCol.Value;
            if (string.IsNullOrEmpty(ValueCol)) throw new Exception("DictConfigItem: Column with value must be specified.");

            XElement elDescCol = el.Element(TagDescCol);
            if (elDescCol != null) DescCol = elDescCol.Value;

            XElement elSortByCol = el.Element(TagSortByCol);
            if (elSortByCol != null) SortByCol = elSortByCol.Value;

            XElement elModifDateCol = el.Element(TagModifDateCol);
            if (elModifDateCol != null) ModifDateCol = elModifDateCol.Value;

            XElement elIDParCol = el.Element(TagIDParCol);
            if (elIDParCol != null) IDParCol = elIDParCol.Value;

            // A file without the node, or with an unknown type, keeps Table.
            XElement elQueryType = el.Element(TagQueryType);
            QueryType tmpType;
            if (elQueryType != null && Enum.TryParse(elQueryType.Value, out tmpType)) DictQueryType = tmpType;

            XElement elLastSync = el.Element(TagLastSync);
            // A lastsync value that does not parse keeps the 1900 default. The next run then reads
            // every row whose modification date is later than 1900.
            if (elLastSync != null && !string.IsNullOrEmpty(elLastSync.Value))
            {
                DateTime tmpDate = DateTime.MinValue;
                if (DateTime.TryParse(elLastSync.Value, out tmpDate)) LastSync = tmpDate;
            }

            XElement elSyncInterval = el.Element(TagSyncInterval);
            // Expects TimeSpan text such as 01:00:00, as ToXElement writes it. Text that does not
            // parse keeps the one-hour default.
            if (elSyncInterval != null && !string.IsNullOrEmpty(elSyncInterval.Value))
            {
                TimeSpan tmpTs = Hour;
                if (TimeSpan.TryParse(elSyncInterval.Value, out tmpTs)) SyncInterval = tmpTs;
            }

            XElement elLastSyncInfo = el.Element(TagLastSyncInfo);
            if (elLastSyncInfo != null && !string.IsNullOrEmpty(elLastSyncInfo.Value))
            {
                LastSyncInfo = elLastSyncInfo.Value;
            }
        }

        /// <summary>
        /// Opens a new connection on each call and reads every returned row. A row whose id or name
        /// is null or blank is dropped, because Convert.ToString turns DBNull into an empty string.
        /// Description and parent id are read only when their columns are configured. Looking up a
        /// column by name throws if the statement does not return that column.
        /// </summary>
        public List<DictItem> GetData()
        {
            List<DictItem> ret = new List<DictItem>();
            using (OdbcConnection conn = new OdbcConnection(ODBCConn))
            {
                using (OdbcCommand comm = conn.CreateCommand())
                {
                    if (string.IsNullOrEmpty(Query)) throw new Exception("DictConfigItem: ODBC Query must be specified.");

                    comm.CommandText = GetSQL();
                    // Binds LastSync to the ? placeholder that GetSQL adds for Table queries. ODBC
                    // parameters are matched by position, so the parameter name plays no part.
                    if (!string.IsNullOrEmpty(ModifDateCol))
                    {
                        OdbcParameter p1 = new OdbcParameter("date", OdbcType.DateTime);
                        p1.Value = LastSync;
                        p1.Scale = 3;
                        comm.Parameters.Add(p1);
                    }

                    Logger.Log(LogLevel.Verbose, "SQL: " + comm.CommandText + ", " + ModifDateCol + " " + LastSync.ToString());

                    if (conn.State != ConnectionState.Open)
                        conn.Open();

                    using (OdbcDataReader reader = comm.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            DictItem di = new DictItem();
                            di.ExtId = Convert.ToString(reader[IDCol]);
                            di.Name = Convert.ToString(reader[ValueCol]);


                            if (!string.IsNullOrWhiteSpace(di.ExtId) && !string.IsNullOrWhiteSpace(di.Name))
                            {
                                if (!string.IsNullOrEmpty(DescCol))
                                    di.Desc = Convert.ToString(reader[DescCol]);
                                if (!string.IsNullOrEmpty(IDParCol))
                                    di.ParentId = Convert.ToString(reader[IDParCol]);

                                ret.Add(di);
                            }
                        }
                    }
                }
            }
            return ret;
        }
        public DateTime GetNextSync()
        {
            return LastSync + SyncInterval;
        }

        public string GetSQL()
        {
            string sql = Query;

            // Example: IDCol id, ValueCol name, empty description and parent columns, Query items
            // and ModifDateCol mod give Select id, name FROM items WHERE (mod > ? OR mod IS NULL).
            // Rows with no modification date are always included.
            if (DictQueryType == QueryType.Table)
            {
                List<string> l = new List<string> { IDCol, ValueCol, DescCol, IDParCol };
                // Empty optional columns are left out, and a column used twice, such as desc =
                // name, is selected once.
                l = l.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
                sql = "Select " + string.Join(", ", l) + " FROM " + Query;
                if (!string.IsNullOrEmpty(ModifDateCol))
                {
                    // The WHERE test covers all the text built so far. A filtered table expression
                    // such as items WHERE active = 1 therefore gets its date condition joined with
                    // AND.
                    if (sql.ToUpper().Contains("WHERE"))
                        sql += " AND (" + ModifDateCol + " > ? OR " + ModifDateCol + " IS NULL) ";
                    else
                        sql += " WHERE (" + ModifDateCol + " > ? OR " + ModifDateCol + " IS NULL) ";
                }
            }

            else sql = Query;

            // Applies to both query types. An existing ORDER BY is extended with a comma;
            // otherwise one is appended. SortByCol may hold several columns, for example name
            // DESC.
            if (!string.IsNullOrEmpty(SortByCol))
            {
                if (sql.ToUpper().Contains("ORDER BY")) sql += ", " + SortByCol;
                else sql += " ORDER BY " + SortByCol;
            }
            return sql;
        }

        /// <summary>
        /// Runs the same statement as GetData and only counts rows, returning text such as 12
        /// row(s). Any failure, including a connection or SQL error, is returned as the exception
        /// message instead of being thrown.
        /// </summary>
        public string TestSQL()
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(ODBCConn))
                {
                    using (OdbcCommand comm = conn.CreateCommand())
                    {
                        if (string.IsNullOrEmpty(Query)) throw new Exception("DictConfigItem: ODBC Query must be specified.");

                        if (!string.IsNullOrEmpty(ModifDateCol))
                        {
                            // The date filter's ? placeholder needs a value, so LastSync is bound
                            // here as well.
                            comm.Parameters.Add("@when", OdbcType.DateTime).Value = LastSync;
                        }

                        comm.CommandText = GetSQL();
                        if (conn.State != ConnectionState.Open)
                            conn.Open();
                        int count = 0;
                        using (OdbcDataReader reader = comm.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                count++;
                            }
                        }
                        return count.ToString() + " row(s)";
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Finds the table name after the first FROM in Query and returns it through tableName. It
        /// then lists that table's columns from the connection's Columns schema, comparing table
        /// names without regard to case. For example, Select * from [Items] where x gives Items.
        /// tableName is cleared first, so it stays empty when the method throws.
        /// </summary>
        public List<string> GetColumnNames(ref string tableName)
        {
            tableName = "";
            List<string> ret = new List<string>();
            Match match = regex.Match(Query);
            if (!match.Success)
            {
                throw new Exception("DictConfigItem::GetColumnNames: Failed to find table name in Query \"" + Query + "\" ");
            }

            tableName = match.Groups[2].Value;
            if (string.IsNullOrEmpty(tableName))
            {
                throw new Exception("DictConfigItem::GetColumnNames: Empty table name in Query \"" + Query + "\" ");
            }

            using (OdbcConnection conn = new OdbcConnection(ODBCConn))
            {
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                DataTable t = conn.GetSchema("Columns");
                foreach (DataRow col in t.Rows)
                {
                    if (col["TABLE_NAME"].ToString().ToUpper() == tableName.ToUpper())
                        ret.Add(col["COLUMN_NAME"].ToString());
                }
            }
            return ret;
        }
        /// <summary>
        /// Group 2 captures the word after FROM, with optional square brackets around it. Only the
        /// spellings FROM, From and from match. The captured word stops at the first character that
        /// is not a letter, digit or underscore.
        /// </summary>
        private static Regex regex = new Regex(@"(FROM|From|from)\s+\[?(\w+)\]?");

        /// <summary>
        /// Writes every setting, including empty ones, under the tag names the XElement constructor
        /// reads. LastSync uses DateString, and the query type is written by name, Table or
        /// SQLQuery, so Enum.TryParse can read it back.
        /// </summary>
        public XElement ToXElement()
        {

            XElement el = new XElement(DictConfig.TagOneDict);
            el.Add(new XElement(TagTitle, Title));
            el.Add(new XElement(TagODBCConn, ODBCConn));
            el.Add(new XElement(TagQuery, Query));
            el.Add(new XElement(TagIdCol, IDCol));
            el.Add(new XElement(TagValueCol, ValueCol));
            el.Add(new XElement(TagDescCol, DescCol));
            el.Add(new XElement(TagSortByCol, SortByCol));
            el.Add(new XElement(TagModifDateCol, ModifDateCol));
            el.Add(new XElement(TagIDParCol, IDParCol));
            el.Add(new XElement(TagLastSync, LastSync.ToString(DateString)));
            el.Add(new XElement(TagSyncInterval, SyncInterval.ToString()));
            el.Add(new XElement(TagLastSyncInfo, LastSyncInfo));
            el.Add(new XElement(TagQueryType, DictQueryType));

            return el;
        }
        /// <summary>
        /// Returns every failed rule in one space-separated string, or an empty string when all
        /// pass. Besides the constructor's checks, it requires SELECT in Query. It rejects SELECT
        /// or WHERE in the modification column and ORDER BY in the sort column, because GetSQL adds
        /// those keywords itself.
        /// </summary>
        public string CheckIntegrity()
        {
            StringBuilder sb = new StringBuilder();

            if (Parent == null) sb.Append("DictConfigItem: Must be inside a DictConfig. ");
            if (string.IsNullOrEmpty(Title)) sb.Append("DictConfigItem: Name of SOLVEREN dictionary must be specified. ");
            if (string.IsNullOrEmpty(ODBCConn)) sb.Append("DictConfigItem: ODBC connection string must be specified. ");
            if (string.IsNullOrEmpty(Query)) sb.Append("DictConfigItem: ODBC Query must be specified. ");
            if (!string.IsNullOrEmpty(Query) && !Query.ToUpper().Contains("SELECT")) sb.Append("DictConfigItem: ODBC Query must contain SELECT. ");
            if (string.IsNullOrEmpty(IDCol)) sb.Append("DictConfigItem: Column with external id must be specified. ");
            if (string.IsNullOrEmpty(ValueCol)) sb.Append("DictConfigItem: Column with value must be specified. ");
            if (!string.IsNullOrEmpty(ModifDateCol) && ModifDateCol.ToUpper().Contains("SELECT")) sb.Append("DictConfigItem: Column with modification date must be just the column name. It must not contain a SELECT. ");
            if (!string.IsNullOrEmpty(ModifDateCol) && ModifDateCol.ToUpper().Contains("WHERE")) sb.Append("DictConfigItem: Column with modification date must be just the column name. It must not contain a WHERE. ");
            if (!string.IsNullOrEmpty(SortByCol) && SortByCol.ToUpper().Contains("ORDER BY")) sb.Append("DictConfigItem: Column to order by must be just the column name or column names separated by comas and with optional DESC or ASC. It must nor contain an ORDER BY. ");

            return sb.ToString();
        }
        /// <summary>
        /// Builds a one-line description for logs. Empty settings are left out, while LastSync and
        /// SyncInterval are always shown.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("DictConfigItem { ");
            if (Parent != null && !string.IsNullOrEmpty(Parent.xmlFileName)) sb.Append("Parent.xmlFileName = \"" + Parent.xmlFileName + "\"; ");
            if (!string.IsNullOrEmpty(Title)) sb.Append("Title = \"" + Title + "\"; ");
            if (!string.IsNullOrEmpty(ODBCConn)) sb.Append("ODBCConn = \"" + ODBCConn + "\"; ");
            if (!string.IsNullOrEmpty(Query)) sb.Append("Query = \"" + Query + "\"; ");
            if (!string.IsNullOrEmpty(IDCol)) sb.Append("IDCol = \"" + IDCol + "\"; ");
            if (!string.IsNullOrEmpty(ValueCol)) sb.Append("ValueCol = \"" + ValueCol + "\"; ");
            if (!string.IsNullOrEmpty(DescCol)) sb.Append("DescCol = \"" + DescCol + "\"; ");
            if (!string.IsNullOrEmpty(SortByCol)) sb.Append("SortByCol = \"" + SortByCol + "\"; ");
            if (!string.IsNullOrEmpty(ModifDateCol)) sb.Append("ModifDateCol = \"" + ModifDateCol + "\"; ");
            if (!string.IsNullOrEmpty(IDParCol)) sb.Append("IDParCol = \"" + IDParCol + "\"; ");
            sb.Append("LastSync = \"" + LastSync.ToString(DateString) + "\"; SyncInterval = \"" + SyncInterval.ToString() + "\"; ");
            if (!string.IsNullOrEmpty(LastSyncInfo)) sb.Append("LastSyncInfo = \"" + LastSyncInfo + "\"; ");
            sb.Append("} ");
            return sb.ToString();
        }
    }

}
