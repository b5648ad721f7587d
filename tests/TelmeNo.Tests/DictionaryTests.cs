using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace TelmeNo.Tests
{
    public class DictionaryTests
    {
        static JArray Stored(Service ws) => (JArray)JObject.Parse(File.ReadAllText(ws.InData("dictionaries", "Fruit.json")))["items"];

        [Fact]
        public void RunSendsTheRowsAndSavesTheSyncInSettings()
        {
            using (Service ws = new Service())
            {
                DictConfig conf = ws.Config();
                DateTime now = DateTime.Now;
                SOLVERENAgent.Run(conf, now);

                Assert.Equal(new[] { "Apples", "Fruit", "Pears" }, Stored(ws).Select(i => (string)i["extName"]).OrderBy(n => n));
                // The parent column becomes extCategoryId, so Apples (id 2) carries 1, the id of
                // Fruit.
                Assert.Equal("1", (string)Stored(ws).Single(i => (string)i["extId"] == "2")["extCategoryId"]);
                XElement saved = XElement.Load(conf.xmlFileName).Element("dictionaries").Element("dictionary");
                // The sync time is saved in the DictConfigItem.DateString format, and the info
                // text is saved with the row count.
                Assert.Equal(now.ToString(DictConfigItem.DateString), saved.Element("lastsync").Value);
                Assert.Equal("3 rows(s) sent.", saved.Element("lastsyncinfo").Value);
            }
        }

        [Fact]
        public void RunSyncsWhenDueOrForcedAndOnlyChangedRows()
        {
            using (Service ws = new Service())
            {
                DictConfig conf = ws.Config();
                // Tomorrow, so that every sample row was modified before the sync.
                DateTime at = DateTime.Today.AddDays(1).AddHours(10).AddMinutes(30);
                SOLVERENAgent.Run(conf, at);

                File.Delete(ws.InData("dictionaries", "Fruit.json"));
                // One minute after a sync the dictionary is not due, so nothing is sent and the
                // deleted file stays missing.
                SOLVERENAgent.Run(conf, at.AddMinutes(1));
                Assert.False(File.Exists(ws.InData("dictionaries", "Fruit.json")));

                // Forced, only rows modified after the last sync (or never) are read again.
                SOLVERENAgent.Run(conf, at.AddMinutes(2), true);
                Assert.Equal("Pears", (string)Stored(ws).Single()["extName"]);
                Assert.Equal(at.AddMinutes(2), conf.Dictionaries[0].LastSync);

                // 62 minutes after the last sync, the dictionary is due again without forcing.
                SOLVERENAgent.Run(conf, at.AddMinutes(62));
                Assert.Equal(at.AddMinutes(62), conf.Dictionaries[0].LastSync);
            }
        }

        [Fact]
        public void RunReportsAFailedDictionary()
        {
            using (Service ws = new Service())
            {
                // Replacing the "items" value in dictionaries.json points the query at a table
                // that does not exist. The run records "ERROR: " and leaves LastSync at its
                // 1900-01-01 default.
                ws.Write("ws/agents/agent1/dictionaries.json", File.ReadAllText(ws.InData("agents", "agent1", "dictionaries.json")).Replace("\"items\"", "\"nosuchtable\""));
                DictConfig conf = ws.Config();
                SOLVERENAgent.Run(conf, DateTime.Now);
                Assert.StartsWith("ERROR: ", conf.Dictionaries[0].LastSyncInfo);
                Assert.Equal(new DateTime(1900, 1, 1), conf.Dictionaries[0].LastSync);
            }
        }

        [Fact]
        public void SendXmlPutsTheDictionary()
        {
            using (Service ws = new Service())
            {
                DictConfig conf = ws.Config();
                var items = new[] { new DictItem { ExtId = "7", Name = "Figs", Desc = "Dried" } }.ToList();
                Assert.Equal(0, SOLVERENWebServConnector.SendXml(conf, "Fruit", DictItem.ToAMODxmlAll("Fruit", items)));
                Assert.Equal("Dried", (string)Stored(ws).Single()["extDesc"]);
            }
        }

        static DictConfigItem Item(string query, DictConfigItem.QueryType type = DictConfigItem.QueryType.Table)
        {
            // ValueCol and DescCol are both "name", and GetSQL below lists that column only once.
            return new DictConfigItem(new DictConfig(), "T") { Query = query, DictQueryType = type, IDCol = "id", ValueCol = "name", DescCol = "name" };
        }

        [Fact]
        public void GetSQLBuildsTheSelect()
        {
            DictConfigItem di = Item("items");
            // Without ModifDateCol there is no WHERE clause. With it, one ? placeholder admits
            // rows changed after the bound time or never changed. The ORDER BY text is appended
            // exactly as given.
            Assert.Equal("Select id, name FROM items", di.GetSQL());
            di.ModifDateCol = "modified";
            di.SortByCol = "name";
            Assert.Equal("Select id, name FROM items WHERE (modified > ? OR modified IS NULL)  ORDER BY name", di.GetSQL());
            di.SortByCol = "name DESC NULLS LAST, id";
            Assert.Equal("Select id, name FROM items WHERE (modified > ? OR modified IS NULL)  ORDER BY name DESC NULLS LAST, id", di.GetSQL());
            di.Query = "items WHERE parent = 1";
            // A WHERE already in a Table-type query is kept, and the date filter is joined to it
            // with AND.
            Assert.Contains("WHERE parent = 1 AND (modified > ?", di.GetSQL());
            di = Item("SELECT id, name FROM items ORDER BY id", DictConfigItem.QueryType.SQLQuery);
            di.SortByCol = "name";
            // An SQLQuery-type query is used as written, and the sort column is appended after its
            // ORDER BY with a comma.
            Assert.Equal("SELECT id, name FROM items ORDER BY id, name", di.GetSQL());
        }

        [Fact]
        public void TestSQLCountsRowsOrTellsTheError()
        {
            // The connection string comes from the sample data copied beside the test binaries.
            string odbc = (string)JArray.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "agents", "agent1", "dictionaries.json")))[0]["dictConnectionString"];
            DictConfigItem di = Item("items");
            di.ODBCConn = odbc;
            di.ModifDateCol = "modified";
            Assert.Equal("3 row(s)", di.TestSQL());
            di.Query = "nosuchtable";
            Assert.Contains("nosuchtable", di.TestSQL());
        }

        [Fact]
        public void GetNextSyncIsBetweenOneSecondAndOneDay()
        {
            DictConfig conf = new DictConfig();
            // With no dictionaries the next sync is a day away. A dictionary synced just now
            // brings it to an hour, and one never synced brings it to a second; the earliest wins,
            // within 2 seconds.
            Assert.Equal(DateTime.Now.AddDays(1), conf.GetNextSync(), TimeSpan.FromSeconds(2));
            DictConfigItem later = Item("a");
            later.LastSync = DateTime.Now;
            conf.Dictionaries.Add(later);
            Assert.Equal(DateTime.Now.AddHours(1), conf.GetNextSync(), TimeSpan.FromSeconds(2));
            conf.Dictionaries.Add(Item("b"));
            Assert.Equal(DateTime.Now.AddSeconds(1), conf.GetNextSync(), TimeSpan.FromSeconds(2));
        }
    }
}
