using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TelmeNo.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelmeNo.Tests
{
    /// <summary>
    /// The web service stand-in on a free port, serving a copy of the sample data folder; the
    /// agent's state files cleared; the sample settings file pointed at the stand-in.
    /// </summary>
    public sealed class Service : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "telmeno-" + Guid.NewGuid().ToString("N"));
        public readonly string Data;
        readonly WebServiceStub stub;

        public Service()
        {
            Data = Path.Combine(Dir, "ws");
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            foreach (string f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
                Write("ws/" + f.Substring(sample.Length + 1), File.ReadAllText(f).Replace("/tmp/telmeno", Dir));
            Directory.CreateDirectory(Path.Combine(Dir, "archive"));
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            stub = new WebServiceStub(port, Data);
            AgentTools.CheckAppDataFolder();
            foreach (string f in new[] { AgentTools.RemoteSqlXmlFile, AgentTools.OldIdsFile, AgentTools.ErrorFile })
                File.Delete(f);
            SOLVERENWebServConnector.Clear();
        }

        /// <summary>The sample settings file, saved in the test folder, with the given password.</summary>
        public DictConfig Config(string password = "secret")
        {
            string xml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DictConfig.xml"));
            string file = Path.Combine(Dir, "DictConfig.xml");
            File.WriteAllText(file, xml.Replace("http://127.0.0.1:8090/", stub.Url).Replace(">secret<", ">" + password + "<"));
            return new DictConfig(file);
        }

        public string InData(params string[] parts) => Path.Combine(new[] { Data }.Concat(parts).ToArray());

        /// <summary>Writes a file under the test folder (the stand-in's data folder is "ws").</summary>
        public string Write(string relPath, string text = "x")
        {
            string path = Path.Combine(Dir, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            stub.Stop();
            SOLVERENWebServConnector.Clear();
            Directory.Delete(Dir, true);
        }
    }
}
