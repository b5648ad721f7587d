/*
 * Runs the agent's jobs against the web service: syncing dictionaries, answering remote SQL
 * queries, uploading dashboard query results and importing files from folders. Each entry point
 * loads the configuration from the XML config file when none is passed, asks the service what to
 * do, and handles each item in its own try block, so one failure is logged and the loop goes on.
 * Payloads are gzip-compressed by CompressData before upload. When a job finishes, the connector's
 * Clear drops the cached service client, so the next job authenticates afresh.
 */
using TelmeNo.SOLVERENConnector;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows.Forms;

namespace TelmeNo
{
    public class SOLVERENAgent
    {
        /// <summary>
        /// Reads the configuration from the default config file and runs the dictionary sync with
        /// it.
        /// </summary>
        public static DateTime Run(DateTime now, bool force = false)
        {
            string dictConfigFileName = AgentTools.XmlConfigFileName;
            DictConfig config = new DictConfig(dictConfigFileName);
            return Run(config, now, force);
        }

        /// <summary>
        /// Syncs each dictionary that is due and returns the time of the next sync. The dictionary
        /// list is first replaced from the server, and the config is saved after the loop so the
        /// updated LastSync values persist.
        /// </summary>
        public static DateTime Run(DictConfig conf, DateTime now, bool force = false)
        {
            try
            {

                GetDictionaryConfiguration(conf);
                foreach (DictConfigItem di in conf.Dictionaries)
                {
                    try
                    {
                        // Unless forced, a dictionary is skipped only when both tests fail: the
                        // minute of the day is not a multiple of its interval, and its last sync
                        // plus the interval is still after now. With a 15-minute interval, 10:30
                        // (minute 630) always runs; at 10:31 after a sync at 10:20 it waits,
                        // because 10:35 is later.
                        if (!force)
                        {
                            if ((Math.Floor(now.TimeOfDay.TotalMinutes) % di.SyncInterval.TotalMinutes != 0))
                                if ((di.LastSync + di.SyncInterval) > now)
                                    continue;
                        }
                        // The rows are serialised to one JSON document, encoded as UTF-8 and
                        // gzipped before sending.
                        List<DictItem> items = di.GetData();
                        string json = DictItem.ToAMODJsonAll(di.Title, items);
                        byte[] data = System.Text.Encoding.UTF8.GetBytes(json);
                        data = CompressData(data);
                        int syncResult = SOLVERENWebServConnector.SendJson(conf, di.Title, data);
                        // A result of 0 is the only success. Any other code is thrown so the catch
                        // below records it in LastSyncInfo, while LastSync keeps its old value and
                        // the dictionary stays due.
                        if (syncResult == 0)
                        {
                            di.LastSyncInfo = items.Count.ToString() + " rows(s) sent.";
                            di.LastSync = now;
                        }
                        else
                            throw new Exception("SOLVERENAgent: Synchronising dictionaries returned " + syncResult.ToString());

                    }
                    catch (Exception e)
                    {
                        // Per-dictionary failures stop here, so the rest of the list still syncs.
                        di.LastSyncInfo = "ERROR: " + e.Message;
                        Logger.Log(LogLevel.Error, "SOLVERENAgent: Exception for " + di.ToString() + " : " + e.ToString());
                    }
                }
                SOLVERENWebServConnector.Clear();
                conf.Save();
                return conf.GetNextSync();
            }
            catch (Exception e)
            {
                // If fetching, loading or saving the configuration fails, the next attempt is set
                // one hour from the system clock rather than from now.
                Logger.Log(LogLevel.Error, "SOLVERENAgent: Exception: " + e.ToString());
                return DateTime.Now.AddHours(1);
            }
        }

        /// <summary>
        /// Hands the whole remote SQL job to RemoteSQL.HandleAll with the given or freshly loaded
        /// configuration; exceptions are only logged.
        /// </summary>
        public static void RunRemoteSQLCheck(DictConfig conf= null)
        {
            try
            {
                if (conf == null)
                {
                    string dictConfigFileName = AgentTools.XmlConfigFileName;
                    conf = new DictConfig(dictConfigFileName);
                }
                RemoteSQL.HandleAll(conf);
                SOLVERENWebServConnector.Clear();
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "SOLVERENAgent::RunRemoteSQLCheck: Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Runs each dashboard source's ODBC query, serialises the resulting DataTable with
        /// BinaryFormatter, gzips it and uploads it under the source id. fromApp adds a message box
        /// listing the sources, so pass it only when running interactively.
        /// </summary>
        public static void RunDashboardSourceCheck(DictConfig conf = null, bool fromApp = false)
        {
            try
            {
                if (conf == null)
                {
                    string dictConfigFileName = AgentTools.XmlConfigFileName;
                    conf = new DictConfig(dictConfigFileName);
                }
                List<AMODDashboardSource> sources = SOLVERENWebServConnector.GetDashboardSourcesToSync(conf);
                if (fromApp) MessageBox.Show(string.Format("Dashboards {0}: {1}", sources.Count, string.Join(", ", sources.Select(d => d.DbSrcName))));
                foreach (AMODDashboardSource dbSrc in sources)
                {
                    try
                    {
                        System.Data.DataTable dt = new System.Data.DataTable();

                        using (System.Data.Odbc.OdbcConnection cnn = new System.Data.Odbc.OdbcConnection(dbSrc.DbSrcODBC))
                        {
                            cnn.Open();


                            using (System.Data.Odbc.OdbcCommand cmd = new System.Data.Odbc.OdbcCommand(dbSrc.DbSrcQuery, cnn))
                            {
                                using (System.Data.Odbc.OdbcDataAdapter da = new System.Data.Odbc.OdbcDataAdapter(cmd))
                                {
                                    // Fill loads the rows, and FillSchema then applies the source
                                    // schema to the same table so the schema is serialised along
                                    // with the data.
                                    da.Fill(dt);
                                    da.FillSchema(dt, System.Data.SchemaType.Source);
                                }
                            }
                        }
                        // A table left without a name takes the source name.
                        if (string.IsNullOrWhiteSpace(dt.TableName)) dt.TableName = dbSrc.DbSrcName;
                        byte[] data = null;
                        BinaryFormatter bf = new BinaryFormatter();
                        using (MemoryStream ms = new MemoryStream())
                        {
                            bf.Serialize(ms, dt);
                            data = ms.ToArray();
                        }
                        data = CompressData(data);
                        SOLVERENWebServConnector.SaveDashboardSourceResult(conf, dbSrc.DbSrcId, data);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(LogLevel.Error, "SOLVERENAgent::RunDashboardSourceCheck: Exception: " + e.ToString());
                    }
                }
                SOLVERENWebServConnector.Clear();
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "SOLVERENAgent::RunDashboardSourceCheck: Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// The only instance member; it releases the same static cached client that the static jobs
        /// use.
        /// </summary>
        public void Clear()
        {
            SOLVERENWebServConnector.Clear();
        }

        /// <summary>
        /// Builds a readable report from the logger check, the config integrity check, the
        /// connection test and each dictionary's integrity message. Each dictionary's data is also
        /// fetched and turned into XML only to prove its query runs, and the XML is discarded. An
        /// empty report means no problems were found.
        /// </summary>
        public static string Test(DictConfig conf = null)
        {
            if (conf == null)
            {
                conf = new DictConfig(AgentTools.XmlConfigFileName);
            }
            StringBuilder sb = new StringBuilder();
            try
            {
                Logger.Test();
                sb.Append(conf.CheckIntegrity());
                sb.Append(SOLVERENWebServConnector.Test(conf));

                foreach (DictConfigItem di in conf.Dictionaries)
                {
                    try
                    {
                        string err = di.CheckIntegrity();
                        if (!string.IsNullOrEmpty(err)) sb.Append(Environment.NewLine + " " + di.ToString() + ": " + err);
                        List<DictItem> items = di.GetData();                        
                        DictItem.ToAMODxmlAll(di.Title, items);
                    }
                    catch (Exception e)
                    {
                        // Exceptions here go only to the log, not into the returned report.
                        string s = "SOLVERENAgent: Exception for " + di.ToString() + " : " + e.ToString();
                        Logger.Log(LogLevel.Error, s);
                    }
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                // An exception outside the loop is appended to whatever the report holds so far.
                return sb.ToString() + " Exception: " + e.ToString();
            }
        }

        /// <summary>
        /// Returns the connection test text, or a success message when the test reports nothing;
        /// the returned object is always a string.
        /// </summary>
        public static object TestSOLVERENConnection(DictConfig config, DateTime now, bool v)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append(SOLVERENWebServConnector.Test(config));
                if (sb.Length == 0) sb.Append("Connection test successful !");
            }
            catch (Exception e)
            {
                return sb.ToString() + " Exception: " + e.ToString();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fetches the agent's dictionary list as a JSON array from the service and turns each
        /// object into a DictConfigItem, then replaces the configuration's whole list with the
        /// result and saves it. Every array element must be a JSON object, or the cast in the loop
        /// throws.
        /// </summary>
        public static List<DictConfigItem> GetDictionaryConfiguration(DictConfig config)
        {
            string contents = SOLVERENWebServConnector.GetAgentDictionary(config);
            JArray dictList = JArray.Parse(contents);
            List<DictConfigItem> dicts = new List<DictConfigItem>();
            foreach (JObject item in dictList.Children())
            {
                string title = Convert.ToString(item.GetValue("dictTitle"));
                DictConfigItem di = new DictConfigItem(config, title);
                di.ODBCConn = Convert.ToString(item.GetValue("dictConnectionString"));
                string qtype = Convert.ToString(item.GetValue("dictQueryType"));
                DictConfigItem.QueryType qt;
                // The query type is matched by enum name, and a missing or unknown value falls
                // back to SQLQuery.
                if (!string.IsNullOrEmpty(qtype) && Enum.TryParse<DictConfigItem.QueryType>(qtype,out qt))
                    di.DictQueryType = qt;
                else
                    di.DictQueryType = DictConfigItem.QueryType.SQLQuery;

                di.Query = Convert.ToString(item.GetValue("extDictTable"));
                di.IDCol = Convert.ToString(item.GetValue("extDictIdColumn"));
                di.ValueCol = Convert.ToString(item.GetValue("extDictValueColumn"));
                di.DescCol = Convert.ToString(item.GetValue("extDictDescriptionColumn"));
                di.ModifDateCol = Convert.ToString(item.GetValue("extDictDateColumn"));
                di.SortByCol = Convert.ToString(item.GetValue("extDictOrderQuery"));
                di.IDParCol = Convert.ToString(item.GetValue("extDictCategoryIdColumn"));
                // dictAgentInterval is in minutes, so a value of 15 becomes a 15-minute TimeSpan.
                int interval = Convert.ToInt32(item.GetValue("dictAgentInterval"));
                di.SyncInterval = new TimeSpan(0, interval, 0);
                dicts.Add(di);
            }
            config.Dictionaries.Clear();
            config.Dictionaries.AddRange(dicts);
            config.Save();
            return dicts;
        }

        /// <summary>
        /// Gzips the UTF-8 bytes of a string and returns them as Base64 text.
        /// </summary>
        public static string CompressData(string input)
        {
            
            var inputBytes = Encoding.UTF8.GetBytes(input);
            byte[] compressedBytes = CompressData(inputBytes);
            return Convert.ToBase64String(compressedBytes);
        }
        public static byte[] CompressData(byte[] inputArray)
        {
            byte[] compressedBytes;
            using (var outStream = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray because disposing writes its
                // final block; ToArray still works on the MemoryStream after the gzip stream has
                // closed it.
                using (var zipStream = new GZipStream(outStream, CompressionMode.Compress))
                    zipStream.Write(inputArray, 0, inputArray.Length);
                compressedBytes = outStream.ToArray();
            }
            return compressedBytes;
        }

        /// <summary>
        /// Imports files from each folder the service lists for this agent. Every accepted,
        /// unlocked file is uploaded together with its same-named .xml companion if one exists,
        /// then archived or deleted. When lstFilesInfo is given, it also receives the log lines.
        /// </summary>
        public static void RunFilesImportCheck(DictConfig conf = null, ListBox lstFilesInfo = null)
        {
            try
            {
                if (conf == null)
                {
                    string dictConfigFileName = AgentTools.XmlConfigFileName;
                    conf = new DictConfig(dictConfigFileName);
                }
                foreach (FileImportSettings fld in SOLVERENWebServConnector.GetFoldersToImport(conf))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(fld.FileImportPath) && Directory.Exists(fld.FileImportPath))
                        {
                            Logger.LogToList("SOLVERENAgent::RunFilesImportCheck: Importing from " + fld.FileImportPath + " for process " + fld.PrcTitle, lstFilesInfo);
                            // If an archive folder is set but cannot be written to, the whole
                            // folder is skipped before any file is uploaded, so nothing is
                            // imported that could not then be moved.
                            if (!string.IsNullOrEmpty(fld.FileArchivePath) && !CheckWriteRights(fld.FileArchivePath, lstFilesInfo)) continue;

                            List<string> acceptedTypes = null;
                            // The extension list may be split by commas, semicolons, spaces or
                            // bars, and wildcards are trimmed: "*.pdf; *.xml" gives ".pdf" and
                            // ".xml". Without a list, every file is taken.
                            if (!string.IsNullOrEmpty(fld.FileTargetAttExt))
                                acceptedTypes = fld.FileTargetAttExt.Split(new char[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Replace("*.",".")).ToList();
                            foreach (string file in Directory.GetFiles(fld.FileImportPath, "*.*", (fld.FileImportSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)))
                            {
                                if (acceptedTypes != null && !CheckExtension(acceptedTypes, Path.GetExtension(file))) continue;
                                try
                                {
                                    // The companion is the same path with a .xml extension, so
                                    // a.pdf pairs with a.xml.
                                    string xmlForAttachment = Path.ChangeExtension(file, ".xml");
                                    // Both the file and an existing companion must open
                                    // exclusively, so files still being written are left for a
                                    // later run.
                                    if (!IsFileLocked(file) && (!File.Exists(xmlForAttachment) || !IsFileLocked(xmlForAttachment)))
                                    {
                                        Logger.LogToList("SOLVERENAgent::RunFilesImportCheck: Importing file " + file, lstFilesInfo);
                                        byte[] data = File.ReadAllBytes(file);
                                        string importXml = null;
                                        if (File.Exists(xmlForAttachment)) importXml = File.ReadAllText(xmlForAttachment);
                                        string result = SOLVERENWebServConnector.ImportFile(conf, fld.PrcId, file, data, importXml);
                                        // Any reply not starting with "error:" counts as success.
                                        // On error the file stays where it is and is tried again
                                        // on the next run.
                                        if ((result == "") || (!(result.StartsWith("error:"))))
                                        {
                                            ArchiveFile(file, fld);
                                            if (File.Exists(xmlForAttachment)) ArchiveFile(xmlForAttachment, fld);
                                        }
                                        else
                                            Logger.Log(LogLevel.Error, "SOLVERENAgent::RunFilesImportCheck: Creating case error for " + file + ": " + result, lstFilesInfo);
                                    }
                                    else
                                        Logger.Log(LogLevel.Error, "SOLVERENAgent::RunFilesImportCheck: File locked " + file, lstFilesInfo);
                                }
                                catch (Exception e)
                                {
                                    Logger.Log(LogLevel.Error, "SOLVERENAgent::RunFilesImportCheck: Exception for file " + file + ": "+ e.ToString(), lstFilesInfo);              
                                }
                            }
                        }
                        else
                        {
                            Logger.Log(LogLevel.Error, "SOLVERENAgent::RunFilesImportCheck: Directory does not exists: " + fld.FileImportPath, lstFilesInfo);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log(LogLevel.Error, "SOLVERENAgent::RunFilesImportCheck: Exception: " + e.ToString(), lstFilesInfo);
                    }
                }
                SOLVERENWebServConnector.Clear();
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "SOLVERENAgent::RunFilesImportCheck: Exception: " + e.ToString(), lstFilesInfo);
            }
        }

        /// <summary>
        /// Reports a file as locked when it cannot be opened for reading with no sharing. Any
        /// IOException counts, including a missing file; other exceptions, such as access denied,
        /// reach the caller.
        /// </summary>
        private static bool IsFileLocked(string file)
        {
            try
            {
                FileInfo fi = new FileInfo(file);
                using (FileStream stream = fi.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            } catch (IOException)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Proves the archive folder is writable by creating and then deleting a probe file named
        /// write.lock in it.
        /// </summary>
        private static bool CheckWriteRights(string fileArchivePath, ListBox lstFilesInfo)
        {
            if (!Directory.Exists(fileArchivePath))
            {
                Logger.Log(LogLevel.Error, "SOLVERENAgent::RunFilesImportCheck: Archive directory does not exists: " + fileArchivePath, lstFilesInfo);
                return false;
            } else
            {
                try
                {
                    String fileName = Path.Combine(fileArchivePath, "write.lock");
                    File.WriteAllText(fileName, "lock");
                    File.Delete(fileName);
                    return true;

                } catch(Exception e)
                {
                    Logger.Log(LogLevel.Error, "SOLVERENAgent::RunFilesImportCheck: Cannot write to archive directory: " + fileArchivePath + ", " + e.ToString(), lstFilesInfo);
                    return false;
                }
            } 
        }

        /// <summary>
        /// Moves a file into the archive folder, keeping its subfolder relative to the import root,
        /// or deletes it when no archive folder is set.
        /// </summary>
        private static void ArchiveFile(string file, FileImportSettings fld)
        {
            if (!string.IsNullOrEmpty(fld.FileArchivePath))
            {
                // With import root C:\in and file C:\in\a\b.pdf, the remainder is "\a\b.pdf",
                // whose folder "\a" trims to "a", so the file goes to archive\a\b.pdf; a top-level
                // file lands in the archive root.
                string subpath = Path.GetDirectoryName(file.Substring(fld.FileImportPath.Length)).TrimStart(new char[] { '\\', '/' });
                string newPath = Path.Combine(fld.FileArchivePath, subpath);
                if (!Directory.Exists(newPath)) Directory.CreateDirectory(newPath);
                string newPathName = Path.Combine(newPath, Path.GetFileName(file));
                int i = 0;
                // A taken name gets a counter: b.pdf, then b_1.pdf, b_2.pdf and so on until a free
                // name is found.
                while (File.Exists(newPathName))
                {
                    newPathName = Path.Combine(newPath, Path.GetFileNameWithoutExtension(file) + "_" + (++i).ToString() + Path.GetExtension(file));
                }
                File.Move(file, newPathName);
            }
            else
                File.Delete(file);
        }

        /// <summary>
        /// Compares case-insensitively with or without a leading dot, so ".PDF" matches ".pdf" or
        /// "pdf" in the list. A "*" entry accepts everything; otherwise a file with no extension is
        /// rejected.
        /// </summary>
        public static bool CheckExtension(List<string> acceptedTypes, string ext)
        {
            if (acceptedTypes.Contains("*")) return true;
            else
            {
                string ext1 = (ext.StartsWith(".") ? ext.Substring(1) : "." + ext);
                if (ext != "")
                    return (acceptedTypes.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase)) || acceptedTypes.Any(e => e.Equals(ext1, StringComparison.OrdinalIgnoreCase)));
                else
                    return false;
            }
        }
    }
}
