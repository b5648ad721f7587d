using System;
using System.Threading;

namespace TelmeNo
{
    /// <summary>
    /// Starts the agent: "test" prints the self-test and the connection test; otherwise the jobs
    /// run once a minute until stopped, the first dictionary sync forced with "force". A log level
    /// (None, Error, Warning, Verbose) among the arguments is set first; without one it stays Error.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (string a in args)
                if (Enum.IsDefined(typeof(LogLevel), a)) Logger.SetLogLevel(a);
            AgentTools.CheckAppDataFolder();
            string arg = args.Length > 0 ? args[0] : "";
            if (arg == "test")
            {
                DictConfig config = new DictConfig(AgentTools.XmlConfigFileName);
                Console.WriteLine(SOLVERENAgent.Test(config));
                Console.WriteLine(SOLVERENAgent.TestSOLVERENConnection(config, DateTime.Now, false));
                return;
            }
            bool force = arg == "force";
            while (true)
            {
                SOLVERENAgent.Run(DateTime.Now, force);
                force = false;
                SOLVERENAgent.RunRemoteSQLCheck();
                SOLVERENAgent.RunDashboardSourceCheck();
                SOLVERENAgent.RunFilesImportCheck();
                Thread.Sleep(TimeSpan.FromMinutes(1));
            }
        }
    }
}
