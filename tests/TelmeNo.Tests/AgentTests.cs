using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace TelmeNo.Tests
{
    public class AgentTests
    {
        [Fact]
        public void RunDashboardSourceCheckSendsTheTable()
        {
            using (Service ws = new Service())
            {
                SOLVERENAgent.RunDashboardSourceCheck(ws.Config());
                using (GZipStream gz = new GZipStream(File.OpenRead(ws.InData("dashboards", "1.gz")), CompressionMode.Decompress))
                {
                    DataTable dt = (DataTable)new BinaryFormatter().Deserialize(gz);
                    Assert.Equal(new[] { "Apples", "Fruit", "Pears" }, dt.Rows.Cast<DataRow>().Select(r => (string)r["name"]).OrderBy(n => n));
                }
            }
        }

        /// <summary>
        /// Lists every file below dir as a path relative to it: Substring drops dir and the
        /// separator that follows it.
        /// </summary>
        static string[] Files(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f).ToArray();

        [Fact]
        public void RunFilesImportCheckImportsAndArchives()
        {
            using (Service ws = new Service())
            {
                // a.txt, and sub/b.pdf with its companion b.xml, are expected to be imported.
                // c.doc should be left alone, as the assertions below show.
                ws.Write("import/a.txt", "A");
                ws.Write("import/sub/b.pdf");
                ws.Write("import/sub/b.xml", "<b/>");
                ws.Write("import/c.doc");
                using (ListBox list = new ListBox())
                {
                    SOLVERENAgent.RunFilesImportCheck(ws.Config(), list);
                    Assert.Contains(list.Items.Cast<string>(), l => l.EndsWith("Importing file " + Path.Combine(ws.Dir, "import", "a.txt")));
                }

                Assert.Equal(new[] { "c.doc" }, Files(Path.Combine(ws.Dir, "import")));
                Assert.Equal(new[] { "a.txt", "sub/b.pdf", "sub/b.xml" }, Files(Path.Combine(ws.Dir, "archive")));
                // Case folders lie under the process id 10. GetFileName drops the case-number
                // folder, and b.xml arrives as import.xml.
                string[] cases = Files(ws.InData("cases", "10")).Select(Path.GetFileName).OrderBy(f => f).ToArray();
                Assert.Equal(new[] { "a.txt", "b.pdf", "import.xml" }, cases);
            }
        }

        [Fact]
        public void LogToListSplitsLongLines()
        {
            using (ListBox list = new ListBox())
            {
                // 450 characters are split into lines of 200, 200 and 50. The empty message adds
                // no line, so three items remain.
                Logger.LogToList(new string('x', 450), list);
                Logger.LogToList("", list);
                Assert.Equal(new[] { 200, 200, 50 }, list.Items.Cast<string>().Select(l => l.Length));
            }
        }

        [Fact]
        public void ArchivedNamesDoNotClash()
        {
            using (Service ws = new Service())
            {
                // a.txt and a_1.txt are already taken, so the counter goes on and the imported
                // file is archived as a_2.txt.
                ws.Write("archive/a.txt", "old");
                ws.Write("archive/a_1.txt", "old");
                ws.Write("import/a.txt", "new");
                SOLVERENAgent.RunFilesImportCheck(ws.Config());
                Assert.Equal("new", File.ReadAllText(Path.Combine(ws.Dir, "archive", "a_2.txt")));
            }
        }

        [Fact]
        public void AnErrorReplyLeavesTheFile()
        {
            using (Service ws = new Service())
            {
                ws.Write("ws/processes.txt", "");
                string file = ws.Write("import/a.txt");
                SOLVERENAgent.RunFilesImportCheck(ws.Config());
                Assert.True(File.Exists(file));
                Assert.False(Directory.Exists(ws.InData("cases")));
            }
        }

        [Fact]
        public void AMissingArchiveSkipsOnlyItsFolder()
        {
            using (Service ws = new Service())
            {
                XElement folders = XElement.Load(ws.InData("agents", "agent1", "folders.xml"));
                // A copy of the first folder setting whose archive path does not exist is put in
                // front. The original entry after it still archives a.txt, which shows that only
                // the broken entry was skipped.
                XElement noArchive = new XElement(folders.Element("FileImportSettings"));
                noArchive.Element("FileArchivePath").Value += "-missing";
                folders.AddFirst(noArchive);
                folders.Save(ws.InData("agents", "agent1", "folders.xml"));
                ws.Write("import/a.txt");
                SOLVERENAgent.RunFilesImportCheck(ws.Config());
                Assert.True(File.Exists(Path.Combine(ws.Dir, "archive", "a.txt")));
            }
        }

        [Fact]
        public void CompressDataStringReadsBack()
        {
            // Non-ASCII text checks that CompressData gzips the UTF-8 bytes and returns them as
            // base64.
            string text = "Zażółć gęślą jaźń";
            using (GZipStream gz = new GZipStream(new MemoryStream(Convert.FromBase64String(SOLVERENAgent.CompressData(text))), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gz, Encoding.UTF8))
                Assert.Equal(text, reader.ReadToEnd());
        }

        [Fact]
        public void CheckExtensionAcceptsListedTypes()
        {
            // The match ignores case, and list entries work with or without the leading dot. An
            // empty extension fails unless the list holds "*".
            List<string> txt = new List<string> { ".txt", "pdf" };
            Assert.True(SOLVERENAgent.CheckExtension(txt, ".TXT"));
            Assert.True(SOLVERENAgent.CheckExtension(txt, ".pdf"));
            Assert.False(SOLVERENAgent.CheckExtension(txt, ".doc"));
            Assert.False(SOLVERENAgent.CheckExtension(txt, ""));
            Assert.True(SOLVERENAgent.CheckExtension(new List<string> { "*" }, ""));
        }

        [Fact]
        public void ConnectionTestSucceedsWithTheEncryptedPassword()
        {
            using (Service ws = new Service())
            {
                DictConfig conf = ws.Config();
                Assert.Equal("Connection test successful !", SOLVERENAgent.TestSOLVERENConnection(conf, DateTime.Now, false));
                conf.wsEncPass = true;
                // With wsEncPass set, wsPass must be base64 of the password protected with DPAPI
                // in the machine scope and no entropy, which DataProtector with USE_MACHINE_STORE
                // decrypts.
                conf.wsPass = Convert.ToBase64String(ProtectedData.Protect(Encoding.ASCII.GetBytes("secret"), null, DataProtectionScope.LocalMachine));
                Assert.Equal("Connection test successful !", SOLVERENAgent.TestSOLVERENConnection(conf, DateTime.Now, false));

                // A password that cannot be decrypted fails its job alone; the next job signs in anew.
                conf.wsPass = "secret";
                SOLVERENAgent.RunDashboardSourceCheck(conf);
                SOLVERENAgent.RunDashboardSourceCheck(ws.Config());
                Assert.True(File.Exists(ws.InData("dashboards", "1.gz")));
            }
        }

        [Fact]
        public void SelfTestReportsBadCredentialsAndNoService()
        {
            DictConfig conf;
            using (Service ws = new Service())
            {
                // Config("wrong") gives a wrong password. Test prefixes the service's text reply
                // with "SOLVEREN WEB API: ".
                conf = ws.Config("wrong");
                Assert.Equal("SOLVEREN WEB API: Invalid Username or Password", SOLVERENAgent.Test(conf));
            }
            // By now the fixture has been disposed and the service is gone, so the connection test
            // returns error text instead of throwing.
            Assert.StartsWith("Error in AMOD::Test", (string)SOLVERENAgent.TestSOLVERENConnection(conf, DateTime.Now, false));
        }
    }
}
