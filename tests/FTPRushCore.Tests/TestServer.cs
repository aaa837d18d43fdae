using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using FTPRushCore.Models;

namespace FTPRushCore.Tests
{
    /// <summary>
    /// A real server for one test on a free loopback port, over a temporary folder (Debian's packages:
    /// python3-pyftpdlib for FTP/FTPS, rclone for SFTP and WebDAV); Stop/Dispose ends it.
    /// Kinds: Local (no process: a folder in the phone's storage), FTP, FTPES (explicit), FTPS (implicit), SFTP, WebDAV, WebDAVS (https).
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public const string User = "rush", Pass = "secret";
        public readonly string Kind;
        public readonly string Folder;
        public readonly Server Entry;
        public readonly StringBuilder Output = new StringBuilder();
        Process _process;

        static readonly string Here = AppContext.BaseDirectory;
        /// <summary>
        /// Per run: the servers' folders, the certificate, the SSH key files and rclone's config
        /// and cache all live here and are deleted at exit.
        /// </summary>
        static readonly string Work = Path.Combine(Path.GetTempPath(), "ftprush-servers-" + Guid.NewGuid().ToString("N"));
        static string _certFile;

        /// <summary>An RSA key (PEM) that the SFTP servers take besides the password: Setting.SFTPKeyFiles' kind of file.</summary>
        public static readonly string SftpKeyFile = Work + "/id_rsa";

        /// <summary>
        /// The tests' TLS certificate for 127.0.0.1, made trusted the way the core checks certificates
        /// (SslPolicyErrors.None): it goes into the user's root store, before any TLS is checked, and out at exit.
        /// Its name is new each run, so that one left by a run ended before its exit handler can't stand in for it.
        /// </summary>
        [ModuleInitializer]
        internal static void TrustTestCertificate()
        {
            Directory.CreateDirectory(Work);
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=FTPRush test server " + Guid.NewGuid().ToString("N"), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            // Marked a CA and critical; a self-signed certificate in the root store is its own
            // anchor.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // Valid from five minutes back, so a small clock gap at the check doesn't make it not
            // yet valid; two days outlasts a run.
            var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddDays(2));
            _certFile = Path.Combine(Work, "cert.pem");
            // One PEM holds both certificate and key; the same file is passed to the FTP script
            // and as both --cert and --key for WebDAVS.
            File.WriteAllText(_certFile, cert.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem() + "\n");
            var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // what runs that ended without their exit handler left
            foreach (var old in store.Certificates.Where(c => c.Subject.StartsWith("CN=FTPRush test server") && c.NotBefore < DateTime.Now.AddHours(-1)))
                store.Remove(old);
            // Only folders not written for over an hour are removed, so a run still going keeps
            // its servers.
            foreach (string old in Directory.GetDirectories(Path.GetTempPath(), "ftprush-servers-*").Where(d => Directory.GetLastWriteTime(d) < DateTime.Now.AddHours(-1)))
                Directory.Delete(old, true);
            // A fresh copy from the raw bytes goes in, without the private key; removal at exit
            // matches it by content.
            store.Add(X509CertificateLoader.LoadCertificate(cert.RawData));
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                store.Remove(X509CertificateLoader.LoadCertificate(cert.RawData));
                store.Dispose();
                // An IOException here is ignored so that exit doesn't fail over a folder still in
                // use.
                try { Directory.Delete(Work, true); } catch (IOException) { }
            };
            MakeSftpKey();
        }

        static void MakeSftpKey()
        {
            using var user = RSA.Create(2048);
            File.WriteAllText(SftpKeyFile, user.ExportRSAPrivateKeyPem() + "\n");
            var blob = new MemoryStream();
            var p = user.ExportParameters(false);
            // SSH mpints are signed: a first byte of 0x80 or more would read as negative, so a
            // zero byte goes in front; a 2048-bit modulus with its top bit set becomes 257 bytes.
            byte[] Mpint(byte[] b) => b[0] >= 0x80 ? new byte[] { 0 }.Concat(b).ToArray() : b;
            foreach (byte[] part in new[] { Encoding.ASCII.GetBytes("ssh-rsa"), Mpint(p.Exponent), Mpint(p.Modulus) })
            {
                // Each part is preceded by its length as 4 big-endian bytes: "ssh-rsa" gets 00 00
                // 00 07.
                blob.Write(new[] { (byte)(part.Length >> 24), (byte)(part.Length >> 16), (byte)(part.Length >> 8), (byte)part.Length });
                blob.Write(part);
            }
            // One authorized_keys line: the key type, a space, then the base64 of the blob.
            File.WriteAllText(Work + "/authorized_keys", "ssh-rsa " + Convert.ToBase64String(blob.ToArray()) + "\n");
        }

        TestServer(string kind)
        {
            Kind = kind;
            // A Local server's folder sits in the phone's start folder, so the core sees it as
            // local files; eight GUID hex digits keep servers of one kind apart.
            Folder = (kind == "Local" ? Rush.FileHelper.GetDefaultStartFolder() : Work + "/") + kind + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "/";
            Directory.CreateDirectory(Folder);
            Entry = kind == "Local" ? Server.Local : new Server
            {
                Name = kind + " test", Host = "127.0.0.1", Port = FreePort(), Username = User, Password = Pass,
                Protocol = kind.StartsWith("FTP") ? ServerProtocol.FTP : kind.StartsWith("WebDAV") ? ServerProtocol.WebDAV : ServerProtocol.SFTP,
                UseHTTPS = kind == "WebDAVS",
                FTPEnryptMode = kind == "FTPES" ? FTPEnryptMode.Explicit : kind == "FTPS" ? FTPEnryptMode.Implicit : FTPEnryptMode.PlainText,
            };
        }

        public static async Task<TestServer> Start(string kind)
        {
            var server = new TestServer(kind);
            if (kind != "Local")
            {
                await server.Run();
            }
            return server;
        }

        /// <summary>The server's home as the core names it (the folder itself for Local).</summary>
        public string Home => Kind == "Local" ? Folder : "/";

        async Task Run()
        {
            string port = Entry.Port.ToString();
            // sh runs the server until its input ends: when the test host ends, however it ends, the server goes too
            var info = new ProcessStartInfo("/bin/sh", new[] { "-c", "\"$@\" & cat >/dev/null; kill $!", "server" }) { RedirectStandardInput = true };
            var args = Entry.Protocol == ServerProtocol.FTP
                ? new[] { "/usr/bin/python3", Here + "ftpserver.py", port, Folder, User, Pass, Kind == "FTPES" ? "explicit" : Kind == "FTPS" ? "implicit" : "plain", _certFile }
                : new[] { "rclone", "serve", Entry.Protocol.ToString().ToLowerInvariant(), Folder, "--addr", "127.0.0.1:" + port, "--user", User, "--pass", Pass,
                    "--config", Work + "/rclone.conf", "--cache-dir", Work + "/rclone-cache", "--dir-cache-time", "0s" };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            if (Kind == "SFTP")
            {
                info.ArgumentList.Add("--authorized-keys");
                info.ArgumentList.Add(Work + "/authorized_keys");
            }
            if (Kind == "WebDAVS")
            {
                info.ArgumentList.Add("--cert");
                info.ArgumentList.Add(_certFile);
                info.ArgumentList.Add("--key");
                info.ArgumentList.Add(_certFile);
            }
            // Both streams go into Output, which a failed start reports; the lock is there because
            // the two handlers can run at once.
            info.RedirectStandardOutput = info.RedirectStandardError = true;
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            var watch = Stopwatch.StartNew();
            // Ready once the port takes a TCP connection: retried every 50 ms while the process
            // lives, for up to 30 s; otherwise the error carries the server's output.
            while (true)
            {
                try
                {
                    using var probe = new TcpClient();
                    await probe.ConnectAsync(IPAddress.Loopback, Entry.Port);
                    return;
                }
                catch (SocketException) when (!_process.HasExited && watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    await Task.Delay(50);
                }
                catch (SocketException)
                {
                    throw new Exception(Kind + " server did not start: " + Output);
                }
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Stop()
        {
            if (_process != null && !_process.HasExited)
            {
                // Kill(true) ends the whole tree, sh and the server it started; the wait is
                // bounded at 10 s.
                _process.Kill(true);
                _process.WaitForExit(10000);
            }
        }

        public void Dispose()
        {
            Stop();
            // The folder is deleted only after Stop, so no server writes into it meanwhile.
            Directory.Delete(Folder, true);
        }

        /// <summary>Waits, by polling with a bound, until done() holds.</summary>
        public static Task Until(Func<bool> done, string what, int seconds = 60) => Until(done, () => what, seconds);

        /// <summary>
        /// Only InvalidOperationException counts as "not yet"; any other exception from done
        /// escapes at once. what() is built only on timeout.
        /// </summary>
        public static async Task Until(Func<bool> done, Func<string> what, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    if (done())
                        return;
                }
                catch (InvalidOperationException)
                {
                    // a transfer list changed under the enumeration: look again
                }
                if (watch.Elapsed > TimeSpan.FromSeconds(seconds))
                    throw new TimeoutException("waited " + seconds + " s for " + what());
                await Task.Delay(50);
            }
        }
    }

    /// <summary>Collects the core's log (Rush.logevent) while it lives.</summary>
    public sealed class LogCapture : IDisposable
    {
        public readonly ConcurrentQueue<LogEventArgs> Entries = new ConcurrentQueue<LogEventArgs>();
        readonly EventHandler<LogEventArgs> _handler;

        public LogCapture()
        {
            _handler = (s, e) => Entries.Enqueue(e);
            // The event is static: without Dispose this capture would keep collecting from later
            // tests.
            Rush.logevent += _handler;
        }

        public string[] Errors => Entries.Where(e => e.LogLevel == LogLevel.Error).Select(e => e.LogMsg).ToArray();

        /// <summary>Errors but those of transfers, which the queue retries (two at a time, they may meet on a new dir).</summary>
        public string[] TabErrors => Entries.Where(e => e.LogLevel == LogLevel.Error && !e.LogType.StartsWith("[T]")).Select(e => e.LogMsg).ToArray();
        public override string ToString() => string.Join("\n", Entries.Select(e => e.LogType + " " + e.LogLevel + " " + e.LogMsg));
        public void Dispose() => Rush.logevent -= _handler;
    }
}
