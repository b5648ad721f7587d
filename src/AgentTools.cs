/*
 * Supplies the machine-wide application-data folder where the agent keeps its config, query, id
 * and error-log files, and escapes text for use inside JSON string literals. Each path property is
 * built by plain concatenation onto AppDataFolder, which is why that folder path ends in a
 * backslash.
 */
using System;
using System.IO;
using System.Text;

namespace TelmeNo
{
    public class AgentTools
    {
        public static string AppDataFolder
        {
            get
            {
                // CommonApplicationData is machine-wide rather than per user, so every account
                // running the agent resolves the same folder.
                string winAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                return winAppData + @"\Astrafox sp. z o.o.\TelmeNo\";                
            }
        }
        public static void CheckAppDataFolder()
        {
            // None of the path properties create the folder, so it must exist before a file under
            // it is written; CreateDirectory also builds any missing parent levels.
            if (!Directory.Exists(AppDataFolder)) Directory.CreateDirectory(AppDataFolder);            
        }

        public static string XmlConfigFileName { get { return AppDataFolder + "DictConfig.xml"; } }
        public static string RemoteSqlXmlFile { get { return AppDataFolder + "RemoteSQL.xml"; } }
        public static string OldIdsFile { get { return AppDataFolder + "OldSQLIds.txt"; } }
        public static string ErrorFile{ get{ return AppDataFolder + "ErrorLog.txt"; } }
        /// <summary>
        /// Puts a backslash before backslash, double quote and forward slash, turns the common
        /// control characters into their two-character escapes, and writes any other character
        /// below space as a four-digit hex escape. Null or empty input gives an empty string, and
        /// no surrounding quotes are added.
        /// </summary>
        public static string cleanForJSON(string s)
        {
            if (s == null || s.Length == 0)
            {
                return "";
            }

            char c = '\0';
            int i;
            int len = s.Length; 
            StringBuilder sb = new StringBuilder(len + 4);

            for (i = 0; i < len; i += 1)
            {
                c = s[i];
                switch (c)
                {
                    case '\\':
                    case '"':
                        sb.Append('\\');
                        sb.Append(c);
                        break;
                    case '/':
                        sb.Append('\\');
                        sb.Append(c);
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    default:
                        if (c < ' ')
                        {
                            // Pads the hex code and keeps its last four digits: 0x1 gives "0001",
                            // and 0x1B gives "0001B", which is cut to "001B".
                            string t = "000" + ((int)c).ToString("X");
                            sb.Append("\\u" + t.Substring(t.Length - 4));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }

            return sb.ToString();
        }        
    }
}
