/*
 * Tests settings handling: saving and reloading a settings file, the nodes that loading requires,
 * the integrity check messages, and the logger's level filter. The file-based tests each build a
 * fresh Service, whose Config writes the sample settings into a temporary folder that is deleted
 * when the using block ends. The logger test instead points the event log at a temporary folder
 * through an environment variable. It restores the logger level and clears the variable in a
 * finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace TelmeNo.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SaveAndLoadKeepTheSettings()
        {
            using (Service ws = new Service())
            {
                DictConfig conf = ws.Config();
                // Every field is set, including a query type and an interval, so the round trip
                // exercises each saved value.
                conf.Dictionaries.Add(new DictConfigItem(conf, "T") { ODBCConn = "DSN=x", Query = "items", DictQueryType = DictConfigItem.QueryType.SQLQuery, IDCol = "id", ValueCol = "name", SortByCol = "name", ModifDateCol = "m", LastSync = new DateTime(2026, 5, 4, 3, 2, 1), SyncInterval = TimeSpan.FromMinutes(90), LastSyncInfo = "2 rows(s) sent." });
                conf.Save();
                DictConfig loaded = new DictConfig(conf.xmlFileName);
                // Comparing ToXML output checks all settings at once; the next two asserts check
                // that the interval and enum come back as typed values.
                Assert.Equal(conf.ToXML(), loaded.ToXML());
                Assert.Equal(TimeSpan.FromMinutes(90), loaded.Dictionaries.Single().SyncInterval);
                Assert.Equal(DictConfigItem.QueryType.SQLQuery, loaded.Dictionaries.Single().DictQueryType);
            }
        }

        [Fact]
        public void LoadNeedsEachRequiredNode()
        {
            using (Service ws = new Service())
            {
                string file = ws.Config().xmlFileName;
                XElement good = XElement.Load(file);
                foreach (string node in new[] { "wsurl", "useintsec", "wsuser", "wspass", "encryptedpass" })
                {
                    // Each pass copies the intact tree, so exactly one required node is missing
                    // per load, and the error must name that node.
                    XElement el = new XElement(good);
                    el.Element(node).Remove();
                    el.Save(file);
                    Assert.Contains("No node \"root/" + node + "\"", Assert.ThrowsAny<Exception>(() => new DictConfig(file)).Message);
                }
                // With wsuser empty and agentname removed, loading fails unless integrated
                // security is on; then it succeeds and the missing agentname reads as an empty
                // string.
                XElement noUser = new XElement(good);
                noUser.Element("wsuser").Value = "";
                noUser.Element("agentname").Remove();
                noUser.Save(file);
                Assert.Contains("user must be specified", Assert.ThrowsAny<Exception>(() => new DictConfig(file)).Message);
                noUser.Element("useintsec").Value = "True";
                noUser.Save(file);
                Assert.Equal("", new DictConfig(file).wsAgentName);
            }
        }

        [Fact]
        public void CheckIntegrityListsTheProblems()
        {
            DictConfig conf = new DictConfig { wsUrl = "http://h/", wsUser = "u" };
            // CheckIntegrity returns its problem messages, each ending in a space, or an empty
            // string when there are none.
            Assert.Equal("DictConfig: SOLVEREN Web service password must be specified when not using integrated security. ", conf.CheckIntegrity());
            conf.wsUseIntSec = true;
            Assert.Equal("", conf.CheckIntegrity());
            DictConfigItem di = new DictConfigItem(conf, "T") { ODBCConn = "DSN=x", Query = "SELECT * FROM t", IDCol = "id", ValueCol = "name", ModifDateCol = "m WHERE 1=1" };
            // A modification date column containing a WHERE is rejected even though every other
            // field is valid.
            Assert.Equal("DictConfigItem: Column with modification date must be just the column name. It must not contain a WHERE. ", di.CheckIntegrity());
        }

        [Fact]
        public void LoggerWritesUpToTheLevel()
        {
            string dir = Path.Combine(Path.GetTempPath(), "telmeno-log-" + Guid.NewGuid().ToString("N"));
            // Under Mono this variable sends event log entries to files under dir, which the test
            // reads back at the end.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            try
            {
                Logger.SetLogLevel("Warning");
                // Level names must match case exactly: "Warning" is accepted, "warning" throws.
                Assert.ThrowsAny<Exception>(() => Logger.SetLogLevel("warning"));
                Logger.Log(LogLevel.Verbose, "verbose message");
                Logger.Log(LogLevel.Warning, "warning message");
                Logger.Log(LogLevel.Error, "error message");
                Logger.SetLogLevel("None");
                Logger.Log(LogLevel.Error, "silenced message");
                string all = string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
                Assert.Contains("warning message", all);
                Assert.Contains("error message", all);
                Assert.DoesNotContain("verbose message", all);
                Assert.DoesNotContain("silenced message", all);
            }
            finally
            {
                // The logger level is static, so it is put back to Error for the tests that
                // follow.
                Logger.currLevel = LogLevel.Error;
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }
    }
}
