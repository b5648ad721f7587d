/*
 * Runs SQL queries handed out by a remote service against ODBC data sources and reports each
 * outcome back to that service. HandleAll merges the queries still pending in a local XML file
 * with those the service returns, and passes each one to Handle. Handle runs a New query, formats
 * its output as a scalar, a row count, CSV or JSON, and marks it Result; it then sends it and
 * marks it Sent. The static oldIds set, kept in a file with one id per line, records sent ids so
 * that later reads skip them. After every run the items not yet sent are written back to the XML
 * file, so a result that failed to send is sent again on the next run.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TelmeNo
{
    /// <summary>
    /// A remote query's progress: New (to run), Result (run, to send), Sent.
    /// </summary>
    public enum RqrStatus { New, Result, Sent }

    public class RemoteSQL
    {
        /// <summary>
        /// Element names of the XML that is read from the service, sent back to it and kept in the
        /// local file; changing one changes the format on both sides.
        /// </summary>
        const string tagRoot = "root";
        const string tagRemoteSQL = "remotesql";

        const string tagId = "id";
        const string tagCaseId = "caseid";
        const string tagODBCS = "odbcs";
        const string tagQuery = "query";
        const string tagParams = "params";
        const string tagStatus = "status";
        const string tagQueryType = "querytype";
        const string tagResultField = "resultfield";
        const string tagErrorField = "errorfield"; 
        const string tagResult = "result";
        const string tagError = "error";
        /// <summary>
        /// The script element is named "amodscript", not "script".
        /// </summary>
        const string tagScript = "amodscript";
        
        // Params = <params> etc.
        const string tagParParams = "params";
        /// <summary>
        /// Parameter XML has the form &lt;params&gt;&lt;param name="x"
        /// type="int"&gt;5&lt;/param&gt;&lt;/params&gt;.
        /// </summary>
        const string tagParPar = "param";

        const string argName = "name";
        const string argType = "type";
        /// <summary>
        /// Values of the type attribute, matched exactly and case-sensitively in HandleParams.
        /// </summary>
        const string parDateTime = "datetime";
        const string parNumeric = "numeric";
        const string parString = "string";
        const string parInt = "int";
        const string parBool = "bool";

        /// <summary>
        /// Read from XML, where it must be greater than zero; it is the key checked against oldIds
        /// and against the file list.
        /// </summary>
        public int Id { get; set; }
        public int CaseId { get; set; } 
        public string ODBCS { get; set; } 
        public string Query { get; set; }
        /// <summary>
        /// Raw parameter XML, which HandleParams parses on each run and which is stored unchanged.
        /// </summary>
        public string Params { get; set; }
        public RqrStatus Status { get; set; } 
        public string QueryType { get; set; }
        /// <summary>
        /// Read from XML and written back by ToXElement; nothing else in this class uses them.
        /// </summary>
        public string ResultField { get; set; }
        public string ErrorField { get; set; }
        public string Result { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// May contain the placeholder "sqlresult", which Handle replaces with Result before
        /// sending.
        /// </summary>
        public string Script { get; set; }

        public static void HandleAll(DictConfig config)
        {
            // If loading the file throws, queries stays null and SaveRemoteSQL returns without
            // touching the file.
            List<RemoteSQL> queries = null;
            try
            {
                // get remote sql

                queries = LoadRemoteSQLFromFile();

                string rsqlIn = SOLVERENWebServConnector.GetRemoteSQLQueries(config);

                // A reply without "root" is logged as an error, and only the queries from the file
                // are handled.
                if (rsqlIn.Contains(tagRoot))
                {
                    List<RemoteSQL> lst = ReadRemoteSQLFromXML(rsqlIn);
                    // A query still pending in the local file is handled from there alone, so it is
                    // neither run nor sent twice.
                    queries.AddRange(lst.Where(n => !queries.Exists(r => r.Id == n.Id)).ToList());
                    // Logs the size of the merged list, not of the reply alone.
                    Logger.Log(LogLevel.Verbose, "SOLVERENAgent.RemoteSQL: GetRemoteSQLQueries returned: " + queries.Count.ToString() + " \"" + HideConnections(rsqlIn) + "\"");
                }
                else
                {
                    Logger.Log(LogLevel.Error, "SOLVERENAgent.RemoteSQL: GetRemoteSQLQueries returned: \"" + rsqlIn + "\"");
                }
                foreach (RemoteSQL item in queries)
                    item.Handle(config);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, "SOLVERENAgent.RemoteSQL: Exception: " + ex.ToString());
            }
            finally
            {
                // Runs even after an exception. The id file is rewritten from the in-memory set
                // first, and SaveRemoteSQL then drops every item whose id is in that set.
                saveOldIds();
                SaveRemoteSQL(queries);
            }
        }


        #region Handle

        /// <summary>
        /// Moves one query through New → Result → Sent. A Sent item only has its id recorded, and a
        /// Result item loaded from the file skips straight to sending.
        /// </summary>
        void Handle(DictConfig config)
        {
            if (Status == RqrStatus.Sent)
            {
                // Already sent, so only remember the id.
                oldIds.Add(Id);
            }
            else
            {
                // I will read it from ODBC and set result or error

                if (Status == RqrStatus.New)
                {
                    // Any failure here, such as a bad connection string, parameter, SQL or query
                    // type, becomes Error text; the query is still marked Result and reported,
                    // never run again.
                    try
                    {
                        using (OdbcConnection DbODBCConnection = new OdbcConnection(ODBCS))
                        using ( OdbcCommand DbCommand = DbODBCConnection.CreateCommand())
                        {
                            // Read params and add to command

                            if (string.IsNullOrEmpty(Query)) throw new Exception("RqrStatus: ODBC Query must be specified.");

                            DbCommand.CommandText = Query;
                            
                            HandleParams(DbCommand);

                            if (DbODBCConnection.State != System.Data.ConnectionState.Open) DbODBCConnection.Open();

                            // Empty type uses ExecuteScalar, which returns the first column of the
                            // first row. With no rows it returns null and Result is left as is; a
                            // database NULL gives DBNull, whose text is "".
                            if (QueryType == "" )
                            {
                                // For at lease one value expected

                                object scalar = DbCommand.ExecuteScalar();
                                if (scalar != null)
                                    Result = scalar.ToString();
                            }
                            else if (QueryType.ToLower() == "none")
                            {
                                // For multiple rows etc - but no result. Number of rows returned.

                                Result = DbCommand.ExecuteNonQuery().ToString();
                            }
                            else if (QueryType.ToLower() == "csv" || QueryType.ToLower() == "json")
                            {
                                // CSV and JSON share one reader loop; isCSV picks the separators,
                                // header and quoting.
                                bool isCSV = QueryType.ToLower() == "csv";

                                // Headline and Footer
                                string headline = isCSV ? "" : "[ " + Environment.NewLine;
                                // An empty JSON result is the header plus footer: "[ ", a
                                // blank-ish line, then "] ".
                                string footer = isCSV ? "" : " " + Environment.NewLine + "] " + Environment.NewLine;
                           
                                // String Builder
                                StringBuilder sbr = new StringBuilder();

                                using (OdbcDataReader reader = DbCommand.ExecuteReader())
                                {
                                    int rowcnt = 0;
                                    while (reader.Read())
                                    {
                                        // Rows after the first are separated by a newline, and in
                                        // JSON also by a comma.
                                        if (rowcnt > 0)
                                        {
                                            if(!isCSV) sbr.Append(", ");
                                            sbr.Append(Environment.NewLine);
                                        }
                                        if (!isCSV) sbr.Append("\t{ " + Environment.NewLine);

                                        // FOR EACH FIELD
                                        int fieldCount = reader.FieldCount;
                                        for (int i=0; i < fieldCount; i++)
                                        {
                                            string name = reader.GetName(i);
                                            string valuetype = reader.GetDataTypeName(i);
                                            string value = null;
                                            if (!reader.IsDBNull(i)) value = Convert.ToString(reader.GetValue(i));

                                            // The CSV header is built from the first row only, so
                                            // a query returning no rows has no header. Two columns
                                            // id INTEGER and name VARCHAR give "id (INTEGER);name
                                            // (VARCHAR)".
                                            if (rowcnt == 0)
                                            {
                                                if (isCSV)
                                                {
                                                    if (i > 0) headline += ";";
                                                    headline += name + " (" + valuetype + ")";
                                                }
                                            }

                                            if (isCSV)
                                            {
                                                // Line breaks inside a value become spaces, so each
                                                // record stays on one line.
                                                if (!string.IsNullOrEmpty(value)) value = value.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
                                                // A value holding the separator or a quote is quoted, with its
                                                // quotes doubled, so the record keeps its fields.
                                                if (!string.IsNullOrEmpty(value) && (value.Contains(";") || value.Contains("\""))) value = "\"" + value.Replace("\"", "\"\"") + "\"";
                                                if (i > 0) sbr.Append(";");
                                                // A null value appends nothing, leaving an empty
                                                // field between the semicolons.
                                                sbr.Append(value);
                                            }
                                            else
                                            {
                                                if (i > 0) sbr.Append(", " + Environment.NewLine);
                                                value = AgentTools.cleanForJSON(value);
                                                // Every JSON value is written as a quoted string,
                                                // such as "\t\t\"id\" : \"5\"", whatever the column
                                                // type.
                                                sbr.Append("\t\t\"" + name + "\" : \"" + value + "\"");
                                            }

                                        }

                                        if (!isCSV) sbr.Append(Environment.NewLine + "\t}");
                                        rowcnt++;
                                    }
                                }
                                if (isCSV)
                                {
                                    // With no rows, Result is only a newline.
                                    Result = headline + Environment.NewLine + sbr.ToString();
                                }
                                else
                                {
                                    Result = headline + sbr.ToString() + footer;
                                }
                            }
                            else
                            {
                                throw new Exception("Unrecognised Query Type. \"" + QueryType.ToLower() + "\" ");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Holds the full exception text, stack trace included; Result keeps
                        // whatever it had before.
                        Error = "RqrStatus::Handle: ERROR: " + ex.ToString();
                    }

                    // ALWAYS TRY TO SEND RESULT BACK

                    Status = RqrStatus.Result;
                }

                Logger.Log(LogLevel.Verbose, "SQL Result " + Status.ToString() + ", " + Script + ", " + Error);

                // Reached either right after running or for an item loaded from the file in Result
                // state.
                if (Status == RqrStatus.Result)
                {
                    //  Handle Script / Send etc

                    try
                    {
                        if (!string.IsNullOrEmpty(Script) && Script.Contains("sqlresult"))
                        {
                             // The replaced script stays in Script, so it is what ToXElement sends
                             // and what SaveRemoteSQL stores. If Result is null, the placeholder
                             // is removed.
                             Script = Script.Replace("sqlresult", Result);
                        }

                        string xml = ToXElement().ToString();
                        Logger.Log(LogLevel.Verbose, "SQL Result XML" + HideConnections(xml));
                        
                        // A non-empty reply is treated as an error from the service.
                        string errIn = SOLVERENWebServConnector.PutRemoteSQLQueryResult(config, xml);

                        // Marked Sent before the reply is checked, so a query the service rejects
                        // is not sent again; only the error file keeps it.
                        Status = RqrStatus.Sent;
                        oldIds.Add(Id);

                        if (errIn != "")
                        {
                            // Save error in file

                            XElement errXml = ToXElement();
                            // The error record is the query's own XML plus the time and the
                            // service's reply, appended to the shared error file.
                            errXml.Add(new XElement("amoditerrorwhen", DateTime.Now));
                            errXml.Add(new XElement("amoditerrorwhat", errIn));

                            string logFileName = AgentTools.ErrorFile;
                            File.AppendAllText(logFileName, errXml.ToString() + Environment.NewLine);
                        }
                    }
                    catch (Exception ex)
                    {
                        // If sending throws, Status remains Result, so the item is saved to the
                        // file and sent again on the next run.
                        Logger.Log(LogLevel.Error, "PutRemoteSQLQueryResult error: " + ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Adds typed parameters to the command from the Params XML. A missing name or type
        /// attribute, a bad value or an unknown type throws, and Handle records that as the query's
        /// error.
        /// </summary>
        void HandleParams(OdbcCommand DbCommand)
        {
            // Params must not be null here; items read by XElementToList always have it set.
            Params = Params.Trim();
            if (string.IsNullOrEmpty(Params)) return;

            // READ XML

            XDocument doc = XDocument.Parse(Params);
            if (doc == null) throw new Exception("RqrStatus::HandleParams: Failed to parse xml \"" + Params + "\"");
            XElement root = doc.Element(tagParParams);
            if (root == null) throw new Exception("RqrStatus::HandleParams: No node \"params\"");
            // Descendants also finds nested param elements. OdbcCommand binds parameters by their
            // position, matching the "?" marks in the query, so the order of the param elements is
            // what counts, not their names.
            List<XElement> elements = root.Descendants(tagParPar).ToList();
            if (elements == null || elements.Count == 0) return;

            foreach (XElement el in elements)
            {
                string parName = el.Attribute(argName).Value;
                // A name "id" becomes "@id"; a name that already starts with "@" is kept.
                if (!parName.StartsWith("@")) parName = "@" + parName;
                string parType = el.Attribute(argType).Value;
                switch (parType)
                {
                    case parDateTime:
                        // XmlConvert expects XML Schema formats, for example "2024-01-31T12:00:00"
                        // for dates, "12.5" with a dot for numeric, and "true", "false", "1" or
                        // "0" for bool.
                        DateTime dt = XmlConvert.ToDateTime(el.Value);
                        DbCommand.Parameters.Add(parName, OdbcType.DateTime).Value = dt;
                        break;
                    case parNumeric:
                        decimal dec = XmlConvert.ToDecimal(el.Value);
                        DbCommand.Parameters.Add(parName, OdbcType.Decimal).Value = dec;
                        break;
                    case parString:
                        // Only string values are trimmed; the other types are parsed from the raw
                        // element text.
                        DbCommand.Parameters.Add(parName, OdbcType.NVarChar).Value = el.Value.Trim();
                        break;
                    case parInt:
                        int intv = XmlConvert.ToInt32(el.Value);
                        DbCommand.Parameters.Add(parName, OdbcType.Int).Value = intv;
                        break;
                    case parBool:
                        bool bol = XmlConvert.ToBoolean(el.Value);
                        DbCommand.Parameters.Add(parName, OdbcType.Bit).Value = bol;
                        break;
                    default:
                        throw new Exception("RqrStatus::HandleParams: Unrecognised attribute type \"" + parType + "\"");
                }
            }
        }

        /// <summary>
        /// Removes every odbcs element before XML goes to the log, so connection strings are not
        /// written there. Text that does not parse as XML is returned unchanged.
        /// </summary>
        static string HideConnections(string xml)
        {
            try
            {
                XDocument doc = XDocument.Parse(xml);
                doc.Descendants(tagODBCS).Remove();
                return doc.ToString();
            }
            catch (Exception)
            {
                return xml;
            }
        }

        #endregion

        #region Read and Save

        /// <summary>
        /// With no file there is nothing pending, and an empty list is returned.
        /// </summary>
        static List<RemoteSQL> LoadRemoteSQLFromFile()
        {
            string xmlFile = AgentTools.RemoteSqlXmlFile;
            if (!File.Exists(xmlFile)) return new List<RemoteSQL>();
            XDocument doc = XDocument.Load(xmlFile);
            if (doc == null) throw new Exception("RemoteSQL::LoadRemoteSQLFromFile: Failed to read file \"" + xmlFile + "\"");
            XElement root = doc.Element(tagRoot);
            if (root == null) throw new Exception("RemoteSQL::LoadRemoteSQLFromFile: No node \"root\"");
            return XElementToList(root);
        }

        static List<RemoteSQL> ReadRemoteSQLFromXML(string xml)
        {
            // This might come from Case or from file

            XDocument doc = XDocument.Parse(xml);
            if (doc == null) throw new Exception("RemoteSQL::ReadRemoteSQLFromXML: Failed to read xml \"" + xml + "\""); 
            XElement root = doc.Element(tagRoot);
            if (root == null) throw new Exception("RemoteSQL::ReadRemoteSQLFromXML: No node \"root\"");
            return XElementToList(root);
        }

        /// <summary>
        /// Turns each remotesql element into an item, skipping ids already sent. A missing required
        /// node, a non-positive id or case id, or an unknown status throws for the whole list.
        /// </summary>
        static List<RemoteSQL> XElementToList(XElement root)
        {
            List<RemoteSQL> lst = new List<RemoteSQL>();
            // Replaces the in-memory set with the file's contents, so it is reloaded on every
            // read.
            loadOldIds();
            bool oldIdAdded = false;
            List<XElement> elements = root.Descendants(tagRemoteSQL).ToList();
            if (elements == null || elements.Count == 0) return lst;
            foreach (XElement el in elements)
            {
                #region Old Id

                XElement idNode = el.Element(tagId);
                if (idNode == null) throw new Exception("RemoteSQL: No node \"id\"");
                // Non-numeric text makes Convert throw, which ends the whole read.
                int id = Convert.ToInt32(idNode.Value);
                if (!(id > 0)) throw new Exception("RemoteSQL: Bad Id \"" + id.ToString() + "\"");

                if (oldIds.Contains(id))
                    continue;

                RqrStatus status = RqrStatus.New;
                XElement statusNode = el.Element(tagStatus);
                if (statusNode != null && !string.IsNullOrEmpty(statusNode.Value))
                {
                    // Enum.Parse is case-sensitive here: "Sent" is matched, but "sent" throws.
                    status = (RqrStatus)Enum.Parse(typeof(RqrStatus), statusNode.Value);
                }
                                
                // An item marked Sent but not yet in oldIds is recorded and left out of the list.
                if (status == RqrStatus.Sent)
                {
                    // Already sent, so it can be added to old.
                    oldIds.Add(id);
                    oldIdAdded = true;
                    continue;
                }

                #endregion

                RemoteSQL item = new RemoteSQL();
                item.Id = id;
                item.Status = status;

                XElement caseidNode = el.Element(tagCaseId);
                if (caseidNode == null) throw new Exception("RemoteSQL: No node \"caseid\"");
                item.CaseId = Convert.ToInt32(caseidNode.Value);
                if (!(item.CaseId > 0)) throw new Exception("RemoteSQL: Bad CaseId \"" + item.CaseId.ToString() + "\"");

                XElement odbcNode = el.Element(tagODBCS);
                if (odbcNode == null) throw new Exception("RemoteSQL: No node \"odbcs\"");
                item.ODBCS = odbcNode.Value.Trim();
                if (string.IsNullOrEmpty(item.ODBCS)) throw new Exception("RemoteSQL: ODBC Connection String must be specified.");

                XElement queryNode = el.Element(tagQuery);
                if (queryNode == null) throw new Exception("RemoteSQL: No node \"query\"");
                item.Query = queryNode.Value.Trim();
                if (string.IsNullOrEmpty(item.Query)) throw new Exception("RemoteSQL: Query must be specified.");

                XElement parNode = el.Element(tagParams);
                // The node must exist, but it may be empty, which means the query has no
                // parameters.
                if (parNode == null) throw new Exception("RemoteSQL: No node \"params\"");
                item.Params = parNode.Value.Trim();

                XElement typeNode = el.Element(tagQueryType);
                if (typeNode == null) throw new Exception("RemoteSQL: No node \"querytype\"");
                item.QueryType = typeNode.Value.Trim();

                XElement resultNode = el.Element(tagResultField);
                if (resultNode == null) throw new Exception("RemoteSQL: No node \"resultfield\"");
                item.ResultField = resultNode.Value.Trim();

                XElement errorNode = el.Element(tagErrorField);
                if (errorNode == null) throw new Exception("RemoteSQL: No node \"errorfield\"");
                item.ErrorField = errorNode.Value.Trim();

                XElement rsltNode = el.Element(tagResult);
                // Result and error are optional, since they are present only for items saved after
                // running.
                if (rsltNode != null) item.Result = rsltNode.Value.Trim();
                XElement errNode = el.Element(tagError);
                if (errNode != null) item.Error = errNode.Value.Trim();

                XElement scrNode = el.Element(tagScript);
                if (scrNode == null) throw new Exception("RemoteSQL: No node \"amodscript\"");
                item.Script = scrNode.Value.Trim();

                lst.Add(item);
            }
            // The id file is rewritten only when this read added ids.
            if (oldIdAdded) saveOldIds();
            return lst;
        }

        /// <summary>
        /// Overwrites the XML file with every item that is neither already recorded in oldIds nor
        /// Sent. The file therefore holds only New and Result items; an empty list writes an empty
        /// root.
        /// </summary>
        static void SaveRemoteSQL(List<RemoteSQL> lst)
        {
            if (lst == null) return;
            // A set that is already filled is kept as is, so ids added during this run are not
            // lost.
            if (oldIds.Count == 0) loadOldIds();
            bool oldIdAdded = false;

            #region Create root

            XElement root = new XElement(tagRoot);

            foreach (RemoteSQL item in lst)
            {
                if (oldIds.Contains(item.Id))
                    continue;
                if (item.Status == RqrStatus.Sent)
                {
                    oldIds.Add(item.Id);
                    oldIdAdded = true;
                    continue;
                }

                root.Add(item.ToXElement());
            }

            if (oldIdAdded) saveOldIds();

            #endregion

            #region Save to xmlfile

            string xmlFile = AgentTools.RemoteSqlXmlFile;
            File.WriteAllText(xmlFile, root.ToString());

            #endregion

        }

        /// <summary>
        /// Builds the remotesql element in the same layout that XElementToList reads. Null values
        /// become empty elements, which read back as "".
        /// </summary>
        XElement ToXElement()
        {
            XElement root = new XElement(tagRemoteSQL);

            root.Add(new XElement(tagId, Id));
            root.Add(new XElement(tagCaseId, CaseId));
            root.Add(new XElement(tagODBCS, ODBCS));
            root.Add(new XElement(tagQuery, Query));
            root.Add(new XElement(tagParams, Params));
            // Status is written by name, such as "Result", which Enum.Parse reads back.
            root.Add(new XElement(tagStatus, Status.ToString()));
            // QueryType must not be null here; it is stored in lower case.
            root.Add(new XElement(tagQueryType, QueryType.ToLower()));
            root.Add(new XElement(tagResultField, ResultField));
            root.Add(new XElement(tagErrorField, ErrorField));
            root.Add(new XElement(tagResult, Result));
            root.Add(new XElement(tagError, Error));
            root.Add(new XElement(tagScript, Script));
            
            return root;
        }

        /// <summary>
        /// Shared by all instances and static methods. It holds ids of queries already sent;
        /// nothing removes an id, so the file only grows.
        /// </summary>
        static HashSet<int> oldIds = new HashSet<int>();

        static void  loadOldIds()
        {
            string oldIdsFile = AgentTools.OldIdsFile;
            // Cleared first, so an id that is in memory but not in the file is lost.
            oldIds.Clear();
            if (File.Exists(oldIdsFile))
            {
                string[] oldIdsa = File.ReadAllLines(oldIdsFile);
                if (oldIdsa != null)
                {
                    foreach (string oi in oldIdsa)
                    {
                        string ois = oi.Trim();
                        if (string.IsNullOrEmpty(ois))
                        {
                            continue;
                        }
                        // A non-numeric line throws and stops the load; blank lines are skipped.
                        int oid = Int32.Parse(ois);
                        oldIds.Add(oid);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the whole set, one id per line, replacing the file; the order of the lines is not
        /// defined.
        /// </summary>
        static void saveOldIds()
        {
            StringBuilder sbra = new StringBuilder();
            foreach (int id in oldIds)
            {
                sbra.Append(id.ToString() + Environment.NewLine);
            }
            string oldIdsFile = AgentTools.OldIdsFile;
            File.WriteAllText(oldIdsFile, sbra.ToString());
        }
        #endregion 

    }
}
