// Stand-in for the FTP/SFTP component that UploadUtility uses, with only the members it calls.
// FTPConnection hands the FTP transfer on to FluentFTP. SecureFTPConnection is a licensed
// commercial component whose licence this project cannot check: its licence check always refuses,
// so Connect throws whatever LicenseOwner and LicenseKey hold, and no SFTP transfer stands behind it.
using System;
using System.Collections.Generic;
using EnterpriseDT.Net.Ssh;
using FluentFTP;

namespace EnterpriseDT.Net.Ftp
{
    public enum FileTransferProtocol
    {
        FTP,
        SFTP
    }

    public enum SecureFTPServerValidationType
    {
        None,
        Automatic
    }

    public class FTPConnection
    {
        private FtpClient _client;

        public FileTransferProtocol Protocol { get; set; }
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public virtual void Connect()
        {
            _client = new FtpClient(ServerAddress, UserName, Password, ServerPort);
            _client.Connect();
        }

        public void UploadFile(string localPath, string remoteFile)
        {
            if (_client == null)
            {
                throw new InvalidOperationException("Not connected.");
            }
            if (_client.UploadFile(localPath, remoteFile, FtpRemoteExists.Overwrite) == FtpStatus.Failed)
            {
                throw new InvalidOperationException(string.Format("Upload of '{0}' to '{1}' failed.", localPath, remoteFile));
            }
        }

        /// <summary>
        /// Ends the session; abruptClose drops the connection without the QUIT command.
        /// </summary>
        public void Close(bool abruptClose)
        {
            if (_client != null)
            {
                if (!abruptClose)
                {
                    _client.Disconnect();
                }
                _client.Dispose();
                _client = null;
            }
        }
    }

    public class SecureFTPConnection : FTPConnection
    {
        public string LicenseOwner { get; set; }
        public string LicenseKey { get; set; }
        public KnownHostsManager KnownHosts { get; } = new KnownHostsManager();
        public SecureFTPServerValidationType ServerValidation { get; set; }
        public AuthenticationType AuthenticationMethod { get; set; }
        public string ClientPrivateKeyFile { get; set; }
        public string ClientPrivateKeyPassphrase { get; set; }

        /// <summary>
        /// The licence check, which always refuses.
        /// </summary>
        public override void Connect()
        {
            throw new InvalidOperationException(string.Format("The SecureFTPConnection licence of '{0}' could not be verified.", LicenseOwner));
        }
    }
}

namespace EnterpriseDT.Net.Ssh
{
    public enum AuthenticationType
    {
        Password,
        PublicKey,
        PublicKeyAndPassword
    }

    public class KnownHostsManager
    {
        private readonly List<KeyValuePair<string, string>> _hosts = new List<KeyValuePair<string, string>>();

        public void AddKnownHost(string hostName, string fingerprint)
        {
            _hosts.Add(new KeyValuePair<string, string>(hostName, fingerprint));
        }
    }
}
