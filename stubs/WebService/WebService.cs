// Stand-in for the remote SOLVEREN web service, which cannot be had here: a SOAP 1.1 server on
// HttpListener (127.0.0.1, port and data folder from the arguments) answering
// .../webserviceanon/SOLVERENConnector.asmx with exactly the members the agent's client proxy
// calls. It serves what the data folder holds and writes what it receives there. Sign-in is a
// plain stand-in: users.txt, or no user at all for integrated security.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace TelmeNo.Stubs
{
    /// <summary>
    /// Data folder: users.txt ("user password" a line); processes.txt (a process id a line);
    /// agents/NAME/ with dictionaries.json, remotesql.xml, dashboards.xml and folders.xml. Written: dictionaries/TITLE.json,
    /// results/ID.xml, dashboards/ID.gz, cases/PRCID/CASEID/.
    /// </summary>
    public class WebServiceStub
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Tns = "http://tempuri.org/";

        readonly HttpListener listener = new HttpListener();
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly string data;

        public string Url { get; }

        public static void Main(string[] args)
        {
            WebServiceStub stub = new WebServiceStub(int.Parse(args[0]), args[1]);
            Console.WriteLine("Serving " + stub.Url + "webserviceanon/SOLVERENConnector.asmx from " + stub.data);
            Thread.Sleep(Timeout.Infinite);
        }

        public WebServiceStub(int port, string dataFolder)
        {
            data = Path.GetFullPath(dataFolder);
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                Answer(ctx);
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            XElement body;
            try
            {
                if (!ctx.Request.Url.AbsolutePath.EndsWith("/webserviceanon/SOLVERENConnector.asmx", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("No service at " + ctx.Request.Url.AbsolutePath);
                XDocument req = XDocument.Load(ctx.Request.InputStream);
                XElement call = req.Descendants(Soap + "Body").Elements().First();
                XElement head = req.Descendants().FirstOrDefault(e => e.Name.LocalName == "AMODWebAPIHeader");
                string method = call.Name.LocalName;
                object result = method == "AuthenticateUser" ? Authenticate(head) : Call(method, head, call);
                body = new XElement(Tns + (method + "Response"));
                if (result != null) body.Add(new XElement(Tns + (method + "Result"), result));
                ctx.Response.StatusCode = 200;
            }
            catch (Exception ex)
            {
                body = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message));
                ctx.Response.StatusCode = 500;
            }
            XElement env = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", body));
            byte[] bytes = Encoding.UTF8.GetBytes(env.ToString());
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static string Field(XElement el, string name)
        {
            return el?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
        }

        string Authenticate(XElement head)
        {
            string user = Field(head, "Username");
            // No user is the integrated-security sign-in, accepted as a stand-in for Windows sign-in.
            if (user != "" && !File.ReadAllLines(Path.Combine(data, "users.txt")).Contains(user + " " + Field(head, "Password")))
                return "Invalid Username or Password";
            string token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return token;
        }

        object Call(string method, XElement head, XElement call)
        {
            if (!tokens.Contains(Field(head, "AuthenticatedToken"))) throw new Exception("Not authenticated.");
            string agent = Path.Combine(data, "agents", Path.GetFileName(Field(call, "agentName")));
            switch (method)
            {
                case "GetAgentDictionary":
                    return File.ReadAllText(Path.Combine(agent, "dictionaries.json"));
                case "PutAndSynchronizeDictionary":
                    return Synchronize(Field(call, "name"), () => ReadGzipJson(Convert.FromBase64String(Field(call, "data"))));
                case "PutDictionary":
                    return Synchronize(Field(call, "name"), () => ReadDictionaryXml(Field(call, "xml")));
                case "GetRemoteSQLQueries":
                    return new XElement("root", Items(agent, "remotesql.xml").Where(q => !File.Exists(Written("results", (string)q.Element("id") + ".xml")))).ToString();
                case "PutRemoteSQLQueryResult":
                    return PutRemoteSQLQueryResult(Field(call, "xml"));
                case "GetDashboardSourcesToSync":
                    return Items(agent, "dashboards.xml").Select(Qualify);
                case "PutDashboardSourceResult":
                    File.WriteAllBytes(Written("dashboards", Field(call, "dbSrcId") + ".gz"), Convert.FromBase64String(Field(call, "data")));
                    return null;
                case "GetFoldersToImport":
                    return Items(agent, "folders.xml").Select(Qualify);
                case "ImportFile":
                    return ImportFile(Field(call, "prcId"), Field(call, "fileName"), Convert.FromBase64String(Field(call, "data")), Field(call, "xml"));
                default:
                    throw new Exception("Unknown method " + method);
            }
        }

        /// <summary>Merges the items into the stored copy of the dictionary by extId.</summary>
        int Synchronize(string name, Func<JArray> read)
        {
            if (!Directory.GetDirectories(Path.Combine(data, "agents")).Any(a => JArray.Parse(File.ReadAllText(Path.Combine(a, "dictionaries.json"))).Any(d => (string)d["dictTitle"] == name)))
                return 1;
            JArray items;
            try { items = read(); }
            catch (Exception) { return 2; }
            string file = Written("dictionaries", name + ".json");
            JObject stored = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject { ["dictTitle"] = name, ["items"] = new JArray() };
            JArray have = (JArray)stored["items"];
            foreach (JToken item in items)
            {
                have.Where(h => (string)h["extId"] == (string)item["extId"]).ToList().ForEach(h => h.Remove());
                have.Add(item);
            }
            File.WriteAllText(file, stored.ToString());
            return 0;
        }

        static JArray ReadGzipJson(byte[] gzip)
        {
            using (StreamReader reader = new StreamReader(new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress), Encoding.UTF8))
                return (JArray)JObject.Parse(reader.ReadToEnd())["items"];
        }

        static JArray ReadDictionaryXml(string xml)
        {
            JArray items = new JArray();
            foreach (XElement el in XElement.Parse(xml).Elements("item"))
            {
                JObject item = new JObject { ["extId"] = (string)el.Element("extid"), ["extName"] = (string)el.Element("name") };
                if (el.Element("desc") != null) item["extDesc"] = (string)el.Element("desc");
                if (el.Element("parentId") != null) item["extCategoryId"] = (string)el.Element("parentId");
                items.Add(item);
            }
            return items;
        }

        string PutRemoteSQLQueryResult(string xml)
        {
            string id = (string)XElement.Parse(xml).Element("id");
            if (!Directory.GetDirectories(Path.Combine(data, "agents")).SelectMany(a => Items(a, "remotesql.xml")).Any(q => (string)q.Element("id") == id))
                return "Unknown remote SQL query id " + id;
            File.WriteAllText(Written("results", id + ".xml"), xml);
            return "";
        }

        string ImportFile(string prcId, string fileName, byte[] bytes, string xml)
        {
            if (!File.ReadAllLines(Path.Combine(data, "processes.txt")).Contains(prcId)) return "error: unknown process " + prcId;
            string cases = Path.Combine(data, "cases", prcId);
            string caseId = (Directory.Exists(cases) ? Directory.GetDirectories(cases).Length + 1 : 1).ToString();
            File.WriteAllBytes(Written("cases", prcId, caseId, Path.GetFileName(fileName)), bytes);
            if (xml != "") File.WriteAllText(Written("cases", prcId, caseId, "import.xml"), xml);
            return caseId;
        }

        static IEnumerable<XElement> Items(string agent, string file)
        {
            string path = Path.Combine(agent, file);
            return File.Exists(path) ? XDocument.Load(path).Root.Elements() : Enumerable.Empty<XElement>();
        }

        static XElement Qualify(XElement el)
        {
            return new XElement(Tns + el.Name.LocalName, el.Elements().Select(c => new XElement(Tns + c.Name.LocalName, c.Value)));
        }

        /// <summary>A path under the data folder for what the service receives; its folder is created.</summary>
        string Written(params string[] parts)
        {
            string path = Path.Combine(new[] { data }.Concat(parts).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }
    }
}
