/*
 * A SOAP client for the SOLVEREN service, built on SoapHttpClientProtocol, which posts to its Url
 * property, so a caller sets Url and AMODWebAPIHeaderValue before the first call. Each method
 * invokes the web method of the same name, passing its arguments in declared order. It casts the
 * first element of the returned array to the declared type, and PutDashboardSourceResult ignores
 * the reply. The three data classes are XML-serialized in the same namespace, with one child
 * element for each property, named like the property.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace TelmeNo.SOLVERENConnector
{
    /// <summary>
    /// SOAP 1.1 client proxy of the SOLVEREN web service (webserviceanon/SOLVERENConnector.asmx).
    /// Every call sends AMODWebAPIHeaderValue: user and password for AuthenticateUser, then the
    /// token it returned.
    /// </summary>
    [WebServiceBinding(Name = "SOLVERENConnectorSoap", Namespace = Ns)]
    public class SOLVERENConnector : SoapHttpClientProtocol
    {
        public const string Ns = "http://tempuri.org/";

        /// <summary>
        /// The SoapHeader attributes below refer to this field by its name as a string, so renaming
        /// the field means changing every attribute.
        /// </summary>
        public AMODWebAPIHeader AMODWebAPIHeaderValue;

        [SoapHeader("AMODWebAPIHeaderValue")]
        [SoapDocumentMethod(Ns + "AuthenticateUser")]
        public string AuthenticateUser()
        {
            // Bad credentials come back as an ordinary text result, not as a SOAP fault. The
            // self-test shows "Invalid Username or Password" returned this way, so callers must
            // compare the text rather than catch an exception.
            return (string)Invoke("AuthenticateUser", new object[0])[0];
        }

        [SoapHeader("AMODWebAPIHeaderValue")]
        [SoapDocumentMethod(Ns + "PutDictionary")]
        public int PutDictionary(string name, string xml)
        {
            return (int)Invoke("PutDictionary", new object[] { name, xml })[0];
        }

        [SoapHeader("AMODWebAPIHeaderValue")]
        [SoapDocumentMethod(Ns + "PutAndSynchronizeDictionary")]
        public int PutAndSynchronizeDictionary(string name, byte[] data)
        {
            return (int)Invoke("PutAndSynchronizeDictionary", new object[] { name, data })[0];
        }

        [SoapHeader("AMODWebAPIHeaderValue")]
        [SoapDocumentMethod(Ns + "GetRemoteSQLQueries")]
        public string GetRemoteSQLQueries(string agentName)
        {
            // The reply is XML text: a root element holding one element for each query still to be
            // run.
            return (string)Invoke("GetRemoteSQLQueries", new object[] { agentName })[0];
        }

        [SoapHeader("AMODWebAPIHeaderValue")]
        [SoapDocumentMethod(Ns + "PutRemoteSQLQueryResult")]
        public string PutRemoteSQLQueryResult(string xml)
        {
            // An empty reply means the result was stored. The agent writes any other text to its
            // error file.
            return (string)Invoke("PutRemoteSQLQueryResult", new object[] { xml })[0];
        }

        [SoapHeader("AMODWebAPIHeaderValue")]
        [SoapDocumentMethod(Ns + "GetAgentDictionary")]
        public string GetAgentDictionary(string agentName)
        {
            return (string)Invoke("GetAgentDictionary", new object[] { agentName })[0];
        }

        [SoapHeader("AMODWebAPIHeaderValue")]
        [SoapDocumentMethod(Ns + "GetDashboardSourcesToSync")]
        public AMODDashboardSource[] GetDashboardSourcesToSync(string agentName)
        {
            // The returned elements must be in Ns, or they do not deserialize into
            // AMODDashboardSource.
            return (AMODDashboardSource[])Invoke("GetDashboardSourcesToSync", new object[] { agentName })[0];
        }

        [SoapHeader("AMODWebAPIHeaderValue")]
        [SoapDocumentMethod(Ns + "PutDashboardSourceResult")]
        public void PutDashboardSourceResult(int dbSrcId, byte[] data)
        {
            Invoke("PutDashboardSourceResult", new object[] { dbSrcId, data });
        }

        [SoapHeader("AMODWebAPIHeaderValue")]
        [SoapDocumentMethod(Ns + "GetFoldersToImport")]
        public FileImportSettings[] GetFoldersToImport(string agentName)
        {
            return (FileImportSettings[])Invoke("GetFoldersToImport", new object[] { agentName })[0];
        }

        [SoapHeader("AMODWebAPIHeaderValue")]
        [SoapDocumentMethod(Ns + "ImportFile")]
        public string ImportFile(int prcId, string fileName, byte[] data, string xml)
        {
            // The reply carries the new case id, or text starting with "error:". In the second
            // case the agent leaves the file where it was.
            return (string)Invoke("ImportFile", new object[] { prcId, fileName, data, xml })[0];
        }
    }

    /// <summary>
    /// IsNullable false keeps the header element from being written with xsi:nil.
    /// </summary>
    [XmlType(Namespace = SOLVERENConnector.Ns)]
    [XmlRoot(Namespace = SOLVERENConnector.Ns, IsNullable = false)]
    public class AMODWebAPIHeader : SoapHeader
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string AuthenticatedToken { get; set; }
    }

    [XmlType(Namespace = SOLVERENConnector.Ns)]
    public class AMODDashboardSource
    {
        public int DbSrcId { get; set; }
        public string DbSrcName { get; set; }
        public string DbSrcODBC { get; set; }
        public string DbSrcQuery { get; set; }
    }

    /// <summary>
    /// One folder to import into process PrcId. A setting whose FileArchivePath does not exist is
    /// skipped without stopping the others.
    /// </summary>
    [XmlType(Namespace = SOLVERENConnector.Ns)]
    public class FileImportSettings
    {
        public int PrcId { get; set; }
        public string PrcTitle { get; set; }
        public string FileImportPath { get; set; }
        public string FileArchivePath { get; set; }
        public string FileTargetAttExt { get; set; }
        public bool FileImportSubFolders { get; set; }
    }
}
