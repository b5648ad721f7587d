/*
 * Wraps the web-service client in static methods that share one cached, authenticated client. Each
 * call builds the client on first use through CreateAPI, which sets the URL, credentials and token
 * from the configuration, and keeps it until Clear disposes it; the agent jobs call Clear when
 * they finish. Test builds a client only to check the login and then clears it again.
 */
using TelmeNo.SOLVERENConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelmeNo
{
    public static class SOLVERENWebServConnector
    {
        /// <summary>
        /// The one shared client; null means the next call must create and authenticate one.
        /// </summary>
        static SOLVERENConnector.SOLVERENConnector api = null;
        /// <summary>
        /// Holds the reply of the last AuthenticateUser call so Test can recognise the failed-login
        /// text.
        /// </summary>
        static string testStr = "";

        public static void Clear()
        {
            if (api != null) api.Dispose();
            api = null;
            testStr = "";
        }

        /// <summary>
        /// Does nothing while a client exists. Without integrated security, the header carries the
        /// configured user and password; an encrypted password is Base64 text that is decrypted
        /// with the machine store and read as ASCII.
        /// </summary>
        private static void CreateAPI(DictConfig config)
        {
            if (api != null) return;
            testStr = "";
            SOLVERENConnector.SOLVERENConnector client = new SOLVERENConnector.SOLVERENConnector();
            client.Url = config.GetWsUrlConnector();
            client.UseDefaultCredentials = true;
            AMODWebAPIHeader head = new AMODWebAPIHeader();
            if (!config.wsUseIntSec)
            {
                head.Username = config.wsUser;
                string pass = config.wsPass;
                if (config.wsEncPass)
                {
                    DataProtector p = new DataProtector(DataProtector.Store.USE_MACHINE_STORE);
                    byte[] encData = Convert.FromBase64String(pass);
                    pass = Encoding.ASCII.GetString(p.Decrypt(encData, null));
                }
                head.Password = pass;
            }
            client.AMODWebAPIHeaderValue = head;
            // The reply is stored both as the header token for later calls and in testStr for
            // Test.
            testStr= client.AuthenticateUser();            
            head.AuthenticatedToken = testStr;
            // Kept only when set up in full, so after a failure above the next call sets it up
            // again.
            api = client;
        }

        /// <summary>
        /// Returns an empty string when the login works, or a message for a rejected login or an
        /// exception. It always clears the client afterwards, so the test leaves nothing cached.
        /// </summary>
        public static string Test(DictConfig config)
        {
            string result = "";
            try
            {
                CreateAPI(config);
                if (testStr == "Invalid Username or Password")
                    result = "SOLVEREN WEB API: Invalid Username or Password";
            }
            catch (Exception e)
            {
                result = "Error in AMOD::Test: \n" + e.ToString();
            }
            Clear();
            return result;
        }

        public static int SendXml(DictConfig config, string name, string xml)
        {
            // Like each method below, creates the client only when none is cached, then forwards
            // the call unchanged.
            if (api == null) CreateAPI(config);
            return api.PutDictionary(name, xml);
        }

        public static int SendJson(DictConfig config, string name, byte[] GZIPJson)
        {
            if (api == null) CreateAPI(config);
            // Expects a payload that is already gzipped; the agent passes the output of
            // CompressData.
            return api.PutAndSynchronizeDictionary(name, GZIPJson);
        }

        public static string GetRemoteSQLQueries(DictConfig config)
        {
            // The configured agent name is read before the client is built and tells the service
            // which agent's queries to return.
            string agentName = config.wsAgentName;
            if (api == null) CreateAPI(config);
            return api.GetRemoteSQLQueries(agentName);
        }

        public static string PutRemoteSQLQueryResult(DictConfig config, string result)
        {
            if (api == null) CreateAPI(config);
            return api.PutRemoteSQLQueryResult(result);
        }
        public static string GetAgentDictionary(DictConfig config)
        {
            string agentName = config.wsAgentName;
            if (api == null) CreateAPI(config);
            return api.GetAgentDictionary(agentName);
        }

        public static List<AMODDashboardSource> GetDashboardSourcesToSync(DictConfig config)
        {
            string agentName = config.wsAgentName;
            if (api == null) CreateAPI(config);
            // The returned sequence is copied into a new list for the caller.
            return api.GetDashboardSourcesToSync(agentName).ToList();
        }

        public static void SaveDashboardSourceResult(DictConfig config, int dbsrcId, byte[] data)
        {
            if (api == null) CreateAPI(config);
            api.PutDashboardSourceResult(dbsrcId, data);
        }

        internal static List<FileImportSettings> GetFoldersToImport(DictConfig config)
        {
            string agentName = config.wsAgentName;
            if (api == null) CreateAPI(config);
            return api.GetFoldersToImport(agentName).ToList();
        }

        public static string ImportFile(DictConfig config, int prcId, string fileName, byte[] data, string xml)
        {            
            if (api == null) CreateAPI(config);
            return api.ImportFile(prcId, fileName, data, xml);
        }
    }
}
