/*
 * Uploads one local file to a remote server over FTP or SFTP, and is exposed to COM callers under
 * a fixed ProgId and Guid. The public UploadFile picks a private routine from the protocol string.
 * That routine builds an EnterpriseDT connection, configures it, connects, uploads and then closes
 * it. The two license properties are state shared with the SFTP path only, so they need to be set
 * before an SFTP upload. Unsupported protocols and unknown option strings fail with an exception
 * before any connection is opened.
 */
using System;
using System.Runtime.InteropServices;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ssh;

namespace Velsara.PdfWriter
{
    [ProgId("Velsara.PdfWriter.Upload")]
    [Guid("E8416368-3864-49EF-830E-036F6AA2FEF8")]
    [ComVisible(true)]
    public class UploadUtility
    {
        #region public functions

        /// <summary>
        /// Copied onto the SFTP connection in UploadSFTP; the FTP path never reads it.
        /// </summary>
        public string LicenseOwner { get; set; }
        public string LicenseKey { get; set; }

        public void UploadFile(string protocol,   // FTP, SFTP, FTPS, HTTP, HTTPS
                               string url,
                               string serverAddress,
                               int serverPort,    // default 21 for FTP, 22 for SFTP
                               string userName,
                               string password,
                               string localFile,
                               string remoteFile,
                               string serverValidationType,           // None, Automatic
                               string knownHosts,           // "hostname1|12:34:ef:5a:5a:fc*hostname2|5a:4c:fe:a2:4b:fe"
                               string authenticationType,  // Password, PublicKey, PublicKeyAndPassword
                               string privateKeyFile,     // (optional)
                               string privateKeyPassword) // (optional)
        {
            // Matching ignores case, so "sftp" selects SFTP. A null protocol throws
            // NullReferenceException here rather than reaching the unknown-protocol message.
            switch (protocol.ToUpper())
            {
                case "FTP":
                    UploadFTP(serverAddress, serverPort, userName, password, localFile, remoteFile);
                    break;
                case "SFTP":
                    UploadSFTP(serverAddress,
                        serverPort,
                        userName,
                        password,
                        localFile,
                        remoteFile,
                        serverValidationType,
                        knownHosts,
                        authenticationType,
                        privateKeyFile,
                        privateKeyPassword);
                    break;
                // These names are recognised but rejected, with a message distinct from the one
                // for an unrecognised name.
                case "FTPS":
                case "HTTP":
                case "HTTPS":
                    throw new Exception(string.Format("Unsupported upload protocol '{0}'.", protocol));
                default:
                    throw new Exception(string.Format("Unknown upload protocol '{0}'.", protocol));
            }
        }
        #endregion // public functions

        #region private functions

        private void UploadFTP(string serverAddress,
                               int serverPort,
                               string userName,
                               string password,
                               string localFile,
                               string remoteFile)
        {
            // A port of 0 selects the FTP default, so callers can pass 0 instead of 21.
            if (serverPort == 0) serverPort = 21;

            FTPConnection conn = new FTPConnection();

            conn.Protocol = FileTransferProtocol.FTP;
            
            conn.ServerAddress = serverAddress;
            conn.ServerPort = serverPort;
            conn.UserName = userName;
            conn.Password = password;

            // Connect sits outside the try, so a failed connect is not followed by Close. Once
            // connected, Close(true) runs even if the upload throws.
            conn.Connect();
            try
            {
                conn.UploadFile(localFile, remoteFile);
            }
            finally
            {
                conn.Close(true);
            }
        }

        private void UploadSFTP(string serverAddress,
                                int serverPort,
                                string userName,
                                string password,
                                string localFile,
                                string remoteFile,
                                string serverValidationType,
                                string knownHosts,
                                string authenticationType,
                                string privateKeyFile,
                                string privateKeyPassword)
        {
            // Same rule as the FTP path: a port of 0 becomes the SFTP default 22.
            if (serverPort == 0) serverPort = 22;

            SecureFTPConnection conn = new SecureFTPConnection();
            conn.LicenseOwner = LicenseOwner;
            conn.LicenseKey = LicenseKey;

            conn.Protocol = FileTransferProtocol.SFTP;

            // knownHosts is a '*'-separated list of host|fingerprint pairs. Entries that do not
            // split into exactly two parts are skipped silently, including the single empty entry
            // produced by an empty string. For example, "a|11:22*b" registers only host a. A null
            // knownHosts throws here.
            foreach (string knownHost in knownHosts.Split('*'))
            {
                string[] hostThumbprint = knownHost.Split('|');
                if (hostThumbprint.Length == 2)
                    conn.KnownHosts.AddKnownHost(hostThumbprint[0], hostThumbprint[1]);
            }

            // Matching ignores case, and an empty string means no server validation; any other
            // value aborts before connecting.
            switch (serverValidationType.ToLower())
            {
                case "automatic":
                    conn.ServerValidation = SecureFTPServerValidationType.Automatic;
                    break;
                case "":
                case "none":
                    conn.ServerValidation = SecureFTPServerValidationType.None;
                    break;
                default:
                    throw new System.Exception(string.Format("Unknown server validation type '{0}' in UploadSFTP.", serverValidationType));
            }

            // An empty string falls back to password authentication; unrecognised values abort
            // before connecting.
            switch (authenticationType.ToLower())
            {
                case "":
                case "password":
                    conn.AuthenticationMethod = AuthenticationType.Password;
                    break;
                case "publickey":
                    conn.AuthenticationMethod = AuthenticationType.PublicKey;
                    break;
                case "publickeyandpassword":
                    conn.AuthenticationMethod = AuthenticationType.PublicKeyAndPassword;
                    break;
                default:
                    throw new System.Exception(string.Format("Unknown authentication type '{0}' in UploadSFTP.", authenticationType));
            }

            conn.ServerAddress = serverAddress;
            conn.ServerPort = serverPort;
            conn.UserName = userName;
            conn.Password = password;

            // The key file and passphrase are assigned only when non-empty, so blank optional
            // arguments leave the connection's own settings untouched.
            if (!string.IsNullOrEmpty(privateKeyFile))
                conn.ClientPrivateKeyFile = privateKeyFile;

            if (!string.IsNullOrEmpty(privateKeyPassword))
                conn.ClientPrivateKeyPassphrase = privateKeyPassword;

            // As in UploadFTP, only a successful connect is paired with the Close in the finally
            // block.
            conn.Connect();
            try
            {
                conn.UploadFile(localFile, remoteFile);
            }
            finally
            {
                conn.Close(true);
            }
        }
        #endregion // private functions
    }
}
