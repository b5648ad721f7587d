using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace TelmeNo.Tests
{
    public class RemoteSQLTests
    {
        static XElement Result(Service ws, int id) => XElement.Load(ws.InData("results", id + ".xml"));

        /// <summary>
        /// The agent's file of results still waiting to be sent; "&lt;root /&gt;" means none are
        /// waiting.
        /// </summary>
        static string Pending() => File.ReadAllText(AgentTools.RemoteSqlXmlFile);

        /// <summary>The sample query with another id, query, params and type.</summary>
        static XElement Query(Service ws, int id, string query, string type, string pars = "")
        {
            // Copies the first sample query so that its other child elements stay as they are.
            XElement q = new XElement(XElement.Load(ws.InData("agents", "agent1", "remotesql.xml")).Element("remotesql"));
            q.Element("id").Value = id.ToString();
            q.Element("query").Value = query;
            q.Element("querytype").Value = type;
            q.Element("params").Value = pars;
            return q;
        }

        [Fact]
        public void RunRemoteSQLCheckSendsTheResult()
        {
            using (Service ws = new Service())
            {
                SOLVERENAgent.RunRemoteSQLCheck(ws.Config());
                // The default format is a header of "name (type)" pairs joined by ';', then one
                // line for each row.
                Assert.Equal("id (int4);name (text)\n2;Apples\n3;Pears", Result(ws, 1).Element("result").Value);
                // Id 1 is recorded as handled, and nothing is left pending.
                Assert.Equal("1", File.ReadAllText(AgentTools.OldIdsFile).Trim());
                Assert.Equal("<root />", Pending());
            }
        }

        [Fact]
        public void QueryTypesAndTypedParams()
        {
            using (Service ws = new Service())
            {
                // The parameters are bound to the ? markers in document order, each converted by
                // its type attribute.
                string pars = "<params><param name='d' type='datetime'>2100-01-01T00:00:00</param><param name='n' type='numeric'>2.5</param>"
                    + "<param name='s' type='string'> Fruit </param><param name='i' type='int'>1</param><param name='b' type='bool'>true</param></params>";
                ws.Write("ws/agents/agent1/remotesql.xml", new XElement("root",
                    Query(ws, 11, "SELECT count(*) FROM items WHERE (modified < ? OR modified IS NULL) AND id > ? AND name <> ? AND parent = ? AND ?", "", pars),
                    Query(ws, 12, "UPDATE items SET name = name WHERE parent = 1", "none"),
                    Query(ws, 13, "SELECT id, name FROM items WHERE id = 1", "JSON"),
                    Query(ws, 14, "SELECT 1", "xml"),
                    Query(ws, 15, "SELECT ?", "", "<params><param name='f' type='float'>1</param></params>")).ToString());
                SOLVERENAgent.RunRemoteSQLCheck(ws.Config());

                Assert.Equal("1", Result(ws, 11).Element("result").Value);
                // Type "none" returns the number of rows changed, here the two rows whose parent
                // is 1.
                Assert.Equal("2", Result(ws, 12).Element("result").Value);
                Assert.Equal("[ \n\t{ \n\t\t\"id\" : \"1\", \n\t\t\"name\" : \"Fruit\"\n\t} \n] \n", Result(ws, 13).Element("result").Value);
                // The query type in the stored result is lower-cased.
                Assert.Equal("json", Result(ws, 13).Element("querytype").Value);
                // An unknown query type or parameter type ends up in the error element, and the
                // other queries still run.
                Assert.Contains("Unrecognised Query Type. \"xml\"", Result(ws, 14).Element("error").Value);
                Assert.Contains("Unrecognised attribute type \"float\"", Result(ws, 15).Element("error").Value);
                Assert.Equal("", Result(ws, 11).Element("error").Value);
            }
        }

        [Fact]
        public void AFailedSendIsKeptAndSentNextCycle()
        {
            using (Service ws = new Service())
            {
                // A query whose result differs on each run shows that the kept result is sent, once.
                ws.Write("ws/agents/agent1/remotesql.xml", new XElement("root", Query(ws, 1, "SELECT clock_timestamp()::text", "")).ToString());
                // A folder where the stand-in stores the result makes it fail.
                Directory.CreateDirectory(ws.InData("results", "1.xml"));
                SOLVERENAgent.RunRemoteSQLCheck(ws.Config());
                // The result that could not be delivered is kept with status Result.
                XElement kept = XElement.Parse(Pending()).Element("remotesql");
                Assert.Equal("Result", kept.Element("status").Value);

                // The service hands the query out again, as it has no result yet.
                Directory.Delete(ws.InData("results", "1.xml"));
                SOLVERENAgent.RunRemoteSQLCheck(ws.Config());
                Assert.Equal("<root />", Pending());
                // The same text shows the kept result was sent instead of a new run.
                Assert.Equal(kept.Element("result").Value, Result(ws, 1).Element("result").Value);
            }
        }

        [Fact]
        public void AnIdIsNotHandledTwice()
        {
            using (Service ws = new Service())
            {
                SOLVERENAgent.RunRemoteSQLCheck(ws.Config());
                File.Delete(ws.InData("results", "1.xml"));
                SOLVERENAgent.RunRemoteSQLCheck(ws.Config());
                Assert.False(File.Exists(ws.InData("results", "1.xml")));
            }
        }

        [Fact]
        public void ANonEmptyReplyGoesToTheErrorFile()
        {
            using (Service ws = new Service())
            {
                XElement unknown = Query(ws, 99, "SELECT 1", "");
                unknown.Add(new XElement("status", "Result"));
                // A pending result for id 99, which no agent's remotesql.xml contains.
                File.WriteAllText(AgentTools.RemoteSqlXmlFile, new XElement("root", unknown).ToString());
                SOLVERENAgent.RunRemoteSQLCheck(ws.Config());
                XElement logged = XElement.Parse(File.ReadAllText(AgentTools.ErrorFile));
                // The service's non-empty reply is logged in the error file, and the id is still
                // recorded as handled.
                Assert.Equal("Unknown remote SQL query id 99", logged.Element("amoditerrorwhat").Value);
                Assert.Contains("99", File.ReadAllLines(AgentTools.OldIdsFile));
            }
        }
    }
}
