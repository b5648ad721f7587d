/*
 * Filters messages by level, writes the ones that pass to the Windows event log and can copy them
 * into a ListBox. The first write registers the event source if it is not yet registered.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace TelmeNo
{
    /// <summary>
    /// Logger levels in filter order: a message is written when its level is not above Logger.currLevel.
    /// </summary>
    public enum LogLevel { None, Error, Warning, Verbose }

    /// <summary>
    /// Writes to the Windows Application event log under source "TelmeNo", and can also show
    /// messages in a ListBox.
    /// </summary>
    public static class Logger
    {
        private static string sSource = "TelmeNo";
        private static string sLog = "Application";
        private static bool created = false;

        public static LogLevel currLevel = LogLevel.Error;

        /// <summary>
        /// Enum.Parse is case-sensitive here and throws on any name other than None, Error, Warning
        /// or Verbose.
        /// </summary>
        public static void SetLogLevel(string newLevel)
        {
            currLevel = (LogLevel)Enum.Parse(typeof(LogLevel), newLevel);
        }

        public static void Log(LogLevel ll, string what)
        {
            Log(ll, what, null);
        }
        /// <summary>
        /// With currLevel set to Error, only Error and None messages pass, and Warning and Verbose
        /// are dropped. Warning and Error map to the matching event types; every other level is
        /// logged as Information.
        /// </summary>
        public static void Log(LogLevel ll, string what, ListBox lstFilesInfo)
        {
            if (currLevel == LogLevel.None || currLevel < ll) return;
            init();

            EventLogEntryType type = EventLogEntryType.Information;
            if (ll == LogLevel.Warning) type = EventLogEntryType.Warning;
            else if (ll == LogLevel.Error) type = EventLogEntryType.Error;

            EventLog.WriteEntry(sSource, what, type);
            LogToList(what, lstFilesInfo);
        }
        public static void LogToList(string what, ListBox lstFilesInfo)
        {
            if (lstFilesInfo != null)
            {
                // Splits long text into rows of at most 200 characters. A 450-character message
                // gives three rows of 200, 200 and 50, and an empty message adds no rows. The list
                // then scrolls to its last row, and DoEvents lets the window repaint during long
                // work.
                string[] arr = new string[(int)Math.Ceiling(what.Length / (decimal)200)];
                for (int i = 0; i < arr.Length; i++)
                    lstFilesInfo.Items.Add(what.Substring(i * 200, Math.Min(200, what.Length - i * 200)));
                lstFilesInfo.TopIndex = lstFilesInfo.Items.Count - 1;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Writes a start entry once per process. If that fails, it tries to create the source
        /// under the Application log, which needs administrator rights. If that also fails, it
        /// prints the error and ends the process with exit code 1.
        /// </summary>
        private static void init()
        {
            if (!created)
            {
                try
                {
                    EventLog.WriteEntry(sSource, "TelmeNo executed at " + DateTime.Now.ToString(), EventLogEntryType.Information);
                    created = true;
                }
                catch
                {
                    try
                    {
                        EventLog.CreateEventSource(sSource, sLog);
                        EventLog.WriteEntry(sSource, "TelmeNo executed at " + DateTime.Now.ToString(), EventLogEntryType.Information);
                        created = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Cannot subscribe to Windows Event Log \"" + sLog + "\" with souce \"" + sSource + "\" This program must be run with administrator privviliges at least once. Problem:\n" + ex.ToString());
                        Environment.Exit(1);
                    }
                }
            }
        }
        public static void Test()
        {
            init();
            Log(LogLevel.Verbose, "Logger self test: OK.");
        }
    }
}
