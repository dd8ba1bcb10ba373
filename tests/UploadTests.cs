/*
 * Runs UploadUtility.UploadFile against a real FTP server that each test starts as a pyftpdlib
 * child process on a free loopback port with one writable user. The FTP tests check the file
 * arrives byte for byte, or is absent after a login failure. The SFTP and other-protocol tests
 * check the error messages thrown for unknown argument values, unsupported protocols and the
 * licence check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Velsara.PdfWriter;
using Xunit;

namespace Velsara.Tests
{
    /// <summary>VelsaraPdfWriter.Upload against an FTP server (Debian's python3-pyftpdlib) on this machine.</summary>
    public class UploadTests : IDisposable
    {
        private readonly string _folder = Printer.NewFolder();
        private readonly int _port;
        private readonly Process _server;
        private readonly UploadUtility _upload = new UploadUtility();

        public UploadTests()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so the server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(Path.Combine(_folder, "server"));
            // The -w flag gives the user write access, which the upload needs.
            ProcessStartInfo startInfo = new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + _port + " -u velsara -P secret -w -d \"" + Path.Combine(_folder, "server") + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;
            _server = Process.Start(startInfo);
            // Error output is read asynchronously with no handler attached, so it is discarded.
            _server.BeginErrorReadLine();
            // Polls every 100 ms until a connection succeeds; after 10 seconds the filter no
            // longer matches and the SocketException escapes the constructor.
            for (DateTime end = DateTime.Now.AddSeconds(10); ; Thread.Sleep(100))
            {
                try
                {
                    new TcpClient("127.0.0.1", _port).Close();
                    break;
                }
                catch (SocketException) when (DateTime.Now < end)
                {
                }
            }
        }

        /// <summary>
        /// Kills the server and waits, so the port and process are released before the next test.
        /// </summary>
        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
        }

        /// <summary>
        /// Writes a small binary file and uploads it as report-copy.pdf; empty strings fill the
        /// arguments these tests do not use.
        /// </summary>
        private void Upload(string protocol, string password, string validation = "", string authentication = "")
        {
            string local = Path.Combine(_folder, "report.pdf");
            // Contains a zero byte and 0xFF, so any text-mode transfer would change the bytes
            // compared later.
            File.WriteAllBytes(local, new byte[] { 0x25, 0x50, 0x44, 0x46, 0x00, 0xFF, 0x0A });
            _upload.UploadFile(protocol, "", "127.0.0.1", _port, "velsara", password, local, "report-copy.pdf", validation, "", authentication, "", "");
        }

        [Fact]
        public void FtpUploadPutsTheFileOnTheServer()
        {
            Upload("ftp", "secret");
            Assert.Equal(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x00, 0xFF, 0x0A }, File.ReadAllBytes(Path.Combine(_folder, "server", "report-copy.pdf")));
        }

        [Fact]
        public void FtpUploadWithAWrongPasswordThrows()
        {
            Assert.ThrowsAny<Exception>(() => Upload("FTP", "wrong"));
            Assert.False(File.Exists(Path.Combine(_folder, "server", "report-copy.pdf")));
        }

        [Fact]
        public void SftpStopsAtTheLicenceCheckAfterItsOwnArgumentChecks()
        {
            _upload.LicenseOwner = "Velsara";
            _upload.LicenseKey = "any key";
            // Valid validation and authentication values get past argument checking and stop at
            // the licence check.
            Exception licence = Assert.ThrowsAny<Exception>(() => Upload("sftp", "secret", "Automatic", "PublicKey"));
            Assert.Contains("licence", licence.Message);
            // The errors name the rejected value, and "None" passes validation so that the
            // authentication check is reached.
            Assert.Contains("Unknown server validation type 'Strict'", Assert.Throws<Exception>(() => Upload("SFTP", "secret", "Strict")).Message);
            Assert.Contains("Unknown authentication type 'Token'", Assert.Throws<Exception>(() => Upload("SFTP", "secret", "None", "Token")).Message);
        }

        [Fact]
        public void OtherProtocolsAreUnsupportedOrUnknown()
        {
            // A known but unsupported protocol and an unknown one give different exact messages.
            Assert.Equal("Unsupported upload protocol 'HTTP'.", Assert.Throws<Exception>(() => Upload("HTTP", "secret")).Message);
            Assert.Equal("Unknown upload protocol 'XYZ'.", Assert.Throws<Exception>(() => Upload("XYZ", "secret")).Message);
        }
    }
}
