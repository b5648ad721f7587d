/*
 * Loads, checks, holds and saves the settings for a web-service connection and a list of
 * dictionary definitions kept in one XML file. The file-name constructor reads the required root
 * nodes, then builds one DictConfigItem per dictionary element and passes itself in as the parent.
 * ToXML and Save write the same shape back, so a loaded file can be saved and read again.
 * GetNextSync asks each item when it is due and picks the earliest time. CheckIntegrity reports
 * setting problems as text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace TelmeNo
{
    public class DictConfig
    {
        public const string TagRoot = "root";
        public const string TagAllDicts = "dictionaries";
        public const string TagOneDict = "dictionary";

        public const string TagWSUrl = "wsurl";
        public const string TagUseIntSec = "useintsec";
        public const string TagWSUser = "wsuser";
        public const string TagWSPass = "wspass";
        public const string TagEncPass = "encryptedpass";
        public const string TagAgentName = "agentname";

        /// <summary>
        /// Relative endpoint path that GetWsUrlConnector appends to the configured base URL.
        /// </summary>
        public const string WsUrlConnector = "webserviceanon/SOLVERENConnector.asmx";

        public string wsUrl { get; set; }
        public bool wsUseIntSec { get; set; }
        public string wsUser { get; set; }
        public string wsPass { get; set; }
        public bool wsEncPass { get; set; }
        public string wsAgentName { get; set; }
        public string xmlFileName { get; set; }
        /// <summary>
        /// Filled by the file-name constructor. An item whose element fails to parse is left out,
        /// and loading does not stop.
        /// </summary>
        public List<DictConfigItem> Dictionaries;

        /// <summary>
        /// Appends the endpoint path unless the trimmed URL already ends with it, and adds a slash
        /// only when one is missing. For example, a base of x gives x/ plus the path, and x/ gives
        /// the same result. Throws if wsUrl is null.
        /// </summary>
        public string GetWsUrlConnector()
        {
            string tmp = wsUrl.Trim();
            if (tmp.EndsWith(WsUrlConnector)) return wsUrl;
            if (tmp.EndsWith("/")) return tmp + WsUrlConnector;
            return tmp + "/" + WsUrlConnector;
        }

        public DictConfig()
        {
            Dictionaries = new List<DictConfigItem>();
        }
        /// <summary>
        /// Each required node must be present or the constructor throws. The URL must not be empty.
        /// User and password are required only when integrated security is off. Only agentname is
        /// optional, and it defaults to an empty string.
        /// </summary>
        public DictConfig(string AxmlFileName)
        {
            Dictionaries = new List<DictConfigItem>();
            wsAgentName = "";
            xmlFileName = AxmlFileName;
            if (string.IsNullOrEmpty(xmlFileName)) throw new Exception("DictConfig: AxmlFileName must be specified.");
            XDocument doc = XDocument.Load(xmlFileName);
            if (doc == null) throw new Exception($"DictConfig: Failed to read file \"{xmlFileName}\"");

            // The document element itself must be named root, because Element looks only at direct
            // children of the document.
            XElement el = doc.Element(TagRoot);
            if (el == null) throw new Exception("DictConfig: No node \"root\"");

            XElement elWsUrl = el.Element(TagWSUrl);
            if (elWsUrl == null) throw new Exception("DictConfig: No node \"root/wsurl\"");
            wsUrl = elWsUrl.Value;
            if (string.IsNullOrEmpty(wsUrl)) throw new Exception("DictConfig: SOLVEREN Web service url must be specified.");

            XElement elUseIntSec = el.Element(TagUseIntSec);
            if (elUseIntSec == null) throw new Exception("DictConfig: No node \"root/useintsec\"");
            // Convert.ToBoolean accepts only true or false text, in any case. Anything else,
            // including an empty node, throws a FormatException.
            wsUseIntSec = Convert.ToBoolean(elUseIntSec.Value);

            XElement elWsUser = el.Element(TagWSUser);
            if (elWsUser == null) throw new Exception("DictConfig: No node \"root/wsuser\"");
            wsUser = elWsUser.Value;
            if (!wsUseIntSec && string.IsNullOrEmpty(wsUser)) throw new Exception("DictConfig: SOLVEREN Web service user must be specified when not using integrated security.");

            XElement elWsPass = el.Element(TagWSPass);
            if (elWsPass == null) throw new Exception("DictConfig: No node \"root/wspass\"");
            wsPass = elWsPass.Value;
            if (!wsUseIntSec && string.IsNullOrEmpty(wsPass)) throw new Exception("DictConfig: SOLVEREN Web service password must be specified when not using integrated security.");


            XElement elEncPass = el.Element(TagEncPass);
            if (elEncPass == null) throw new Exception("DictConfig: No node \"root/encryptedpass\"");
            wsEncPass = Convert.ToBoolean(elEncPass.Value);


            XElement elWsAgentName = el.Element(TagAgentName);
            if (elWsAgentName != null)
                wsAgentName = elWsAgentName.Value;

            Dictionaries = new List<DictConfigItem>();
            // Descendants matches dictionary elements at any depth. It finds entries placed
            // directly under root and also entries inside the dictionaries wrapper that ToXML
            // writes.
            var dicts = el.Descendants(TagOneDict).ToList();
            if (dicts == null || dicts.Count == 0) return;

            foreach (var oneEl in dicts)
            {
                try
                {
                    DictConfigItem di = new DictConfigItem(this, oneEl);
                    Dictionaries.Add(di);
                }
                catch (Exception ex)
                {
                    // A failing dictionary is reported and skipped. A copy of root with the wspass
                    // value masked, the failing element and the error message are written to a
                    // timestamped file on the desktop. A message box gives the file's path, and
                    // the loop continues with the next element.
                    XElement dump = new XElement(el);
                    dump.Element(TagWSPass)?.SetValue("***");
                    string userDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    string errorPath = System.IO.Path.Combine(userDesktop, "error_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");
                    System.IO.File.WriteAllText(errorPath, AxmlFileName + Environment.NewLine + oneEl.ToString() + Environment.NewLine + dump.ToString() + Environment.NewLine + ex.Message);
                    System.Windows.Forms.MessageBox.Show("Error, details in " + errorPath);
                }
            }
        }

        /// <summary>
        /// Returns the earliest due time over all items, clamped to between one second and one day
        /// from now. With no items the value starts at DateTime.MaxValue and is clamped to one day
        /// ahead. An item still at the 1900 default with a one-hour interval is overdue, so it
        /// yields now plus one second.
        /// </summary>
        public DateTime GetNextSync()
        {
            DateTime lowerLimit = DateTime.Now.AddSeconds(1);
            DateTime upperLimit = DateTime.Now.AddDays(1);

            DateTime next = DateTime.MaxValue;
            foreach (var di in Dictionaries)
            {
                DateTime curr = di.GetNextSync();
                if (next > curr) next = curr;
            }

            if (next < lowerLimit) next = lowerLimit;
            else if (next > upperLimit) next = upperLimit;
            return next;
        }

        /// <summary>
        /// Overwrites the file named at construction. With the parameterless constructor,
        /// xmlFileName must be set before calling this.
        /// </summary>
        public void Save()
        {
            string x = ToXML();
            System.IO.File.WriteAllText(xmlFileName, x);
        }
        /// <summary>
        /// Bool values are written as lowercase true or false, which Convert.ToBoolean reads back.
        /// The dictionaries go inside a dictionaries wrapper element.
        /// </summary>
        public string ToXML()
        {
            XElement elRoot = new XElement(TagRoot);
            elRoot.Add(new XElement(TagWSUrl, wsUrl));
            elRoot.Add(new XElement(TagUseIntSec, wsUseIntSec));
            elRoot.Add(new XElement(TagWSUser, wsUser));
            elRoot.Add(new XElement(TagWSPass, wsPass));
            elRoot.Add(new XElement(TagEncPass, wsEncPass));
            elRoot.Add(new XElement(TagAgentName, wsAgentName));

            XElement elDicts = new XElement(TagAllDicts);
            foreach (var di in Dictionaries)
            {
                elDicts.Add(di.ToXElement());
            }
            elRoot.Add(elDicts);

            return elRoot.ToString();
        }

        /// <summary>
        /// Checks the same URL, user and password rules that the loading constructor enforces.
        /// Returns the messages joined with trailing spaces, or an empty string when all pass.
        /// </summary>
        public string CheckIntegrity()
        {
            StringBuilder sb = new StringBuilder();

            if (string.IsNullOrEmpty(wsUrl)) sb.Append("DictConfig: SOLVEREN Web service url must be specified. ");

            if (!wsUseIntSec)
            {
                if (string.IsNullOrEmpty(wsUser)) sb.Append("DictConfig: SOLVEREN Web service user must be specified when not using integrated security. ");
                if (string.IsNullOrEmpty(wsPass)) sb.Append("DictConfig: SOLVEREN Web service password must be specified when not using integrated security. ");
            }

            return sb.ToString();
        }
    }
}
