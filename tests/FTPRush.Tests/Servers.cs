/*
 * Provides the servers the remote tests log into: an FTP server in the test process over plain,
 * explicit or implicit TLS, a self-signed certificate for the TLS cases, and access to an external
 * sshd for SFTP. FtpServer wires FubarDev.FtpServer through dependency injection, starts it on a
 * port the system picks and exposes that port. Its one user is checked against a static password
 * that tests can change. TestCertificate is built once, added to the current user's root store and
 * handed to both the FTP and the web servers. SftpServer runs a start script when nothing answers
 * on its port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.Authentication;
using FubarDev.FtpServer.Authorization;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FTPRush.Tests
{
    public enum FtpMode { Plain, Explicit, Implicit }

    /// <summary>FubarDev.FtpServer in the test process, serving a temp folder to user tester.</summary>
    public sealed class FtpServer : IDisposable
    {
        public const string User = "tester", Password = "secret123";
        /// <summary>The password the server takes; a test may change it to have logins refused.</summary>
        public static volatile string Accepted = Password;
        public readonly string Root;
        public readonly int Port;
        readonly ServiceProvider services;
        readonly IFtpServerHost host;

        /// <summary>
        /// Runs when the test assembly loads; the handler returns true only for an
        /// ObjectDisposedException whose stack passes through PausableFtpService, and false for
        /// anything else.
        /// </summary>
        [ModuleInitializer]
        internal static void InstallCrashGuard() =>
            System.Runtime.ExceptionServices.ExceptionHandling.SetUnhandledExceptionHandler(ex =>
                ex is ObjectDisposedException && ex.StackTrace?.Contains("FubarDev.FtpServer.Networking.PausableFtpService", StringComparison.Ordinal) == true);

        public FtpServer(FtpMode mode, string root)
        {
            Root = root;
            var cert = mode == FtpMode.Plain ? null : TestCertificate.Server;
            var collection = new ServiceCollection();
            collection.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
            // Files are flushed after each write, so tests can read uploads straight from disk.
            collection.Configure<DotNetFileSystemOptions>(o => { o.RootPath = root; o.FlushAfterWrite = true; });
            // Port 0 makes the system pick the port; the real one arrives through ListenerStarted.
            collection.Configure<FtpServerOptions>(o => { o.ServerAddress = "127.0.0.1"; o.Port = 0; });
            collection.AddFtpServer(b =>
            {
                b.UseDotNetFileSystem();
                // Implicit mode wraps each control connection in TLS as it opens and treats the
                // login as already secured, instead of waiting for AUTH TLS.
                if (mode == FtpMode.Implicit)
                    b.Services
                        .AddSingleton<IFtpControlStreamAdapter>(sp => new ImplicitTlsAdapter(cert, sp.GetRequiredService<ISslStreamWrapperFactory>()))
                        .AddSingleton<IFtpConnectionConfigurator, ImplicitTlsConfigurator>()
                        .Configure<AuthTlsOptions>(o => { o.ServerCertificate = cert; o.ImplicitFtps = true; });
            });
            collection.AddSingleton<IMembershipProvider, FixedUser>();
            if (mode == FtpMode.Explicit)
                collection.Configure<AuthTlsOptions>(o => o.ServerCertificate = cert);
            if (mode != FtpMode.Plain)
                collection.AddSingleton<ISslStreamWrapperFactory, Tls12Wrapper>();
            services = collection.BuildServiceProvider();
            var server = services.GetRequiredService<IFtpServer>();
            var started = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before the host starts, so the port report cannot be missed.
            server.ListenerStarted += (_, e) => started.TrySetResult(e.Port);
            host = services.GetRequiredService<IFtpServerHost>();
            host.StartAsync(CancellationToken.None).Wait();
            // Waits up to 10 seconds; on timeout Result throws and the constructor fails.
            Port = started.Task.WaitAsync(TimeSpan.FromSeconds(10)).Result;
        }

        public void Dispose()
        {
            // Listening stops before the service provider that holds the server's parts is
            // disposed.
            host.StopAsync(CancellationToken.None).Wait();
            services.Dispose();
        }

        sealed class FixedUser : IMembershipProvider
        {
            public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
            {
                // Both the name and the current Accepted password must match; any other pair is an
                // invalid login.
                if (username != User || password != Accepted)
                    return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
                // The principal carries the user name and a "user" role, with "custom" as its
                // authentication type.
                var principal = new ClaimsPrincipal(new ClaimsIdentity(
                    new[] { new Claim(ClaimsIdentity.DefaultNameClaimType, username), new Claim(ClaimsIdentity.DefaultRoleClaimType, "user") }, "custom"));
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, principal));
            }
        }

        // FubarDev 3.1.2's own UseImplicitTls drops every connection; this wraps the socket itself.
        sealed class ImplicitTlsAdapter : IFtpControlStreamAdapter
        {
            readonly X509Certificate2 cert;
            readonly ISslStreamWrapperFactory factory;
            public ImplicitTlsAdapter(X509Certificate2 cert, ISslStreamWrapperFactory factory) { this.cert = cert; this.factory = factory; }
            /// <summary>
            /// keepOpen false ties the inner socket stream's life to the TLS stream.
            /// </summary>
            public Task<Stream> WrapAsync(Stream stream, CancellationToken ct) => factory.WrapStreamAsync(stream, false, cert, ct);
        }

        sealed class ImplicitTlsConfigurator : IFtpConnectionConfigurator
        {
            public Task Configure(IFtpConnection connection, CancellationToken ct)
            {
                var s = connection.ConnectionServices;
                // Activates the one authentication mechanism that handles TLS, as if the client
                // had sent AUTH TLS; Single throws if there is none or more than one.
                s.GetRequiredService<IFtpLoginStateMachine>().Activate(
                    s.GetRequiredService<IEnumerable<IAuthenticationMechanism>>().Single(x => x.CanHandle("TLS")));
                return Task.CompletedTask;
            }
        }

        // TLS 1.2 only: TLS 1.3 session tickets confuse FluentFTP 33.
        sealed class Tls12Wrapper : ISslStreamWrapperFactory
        {
            public async Task<Stream> WrapStreamAsync(Stream stream, bool keepOpen, X509Certificate certificate, CancellationToken ct)
            {
                var ssl = new SslStream(stream, keepOpen);
                // Only TLS 1.2 handshakes are accepted.
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                { ServerCertificate = certificate, EnabledSslProtocols = SslProtocols.Tls12 }, ct);
                return ssl;
            }

            public async Task CloseStreamAsync(Stream sslStream, CancellationToken ct)
            {
                // Streams that are not TLS streams are left as they are.
                if (sslStream is not SslStream s) return;
                // Sends the TLS close message before the stream is flushed and closed.
                await s.ShutdownAsync();
                await Task.Yield();
                await s.FlushAsync(ct);
                s.Close();
            }
        }
    }

    /// <summary>A self-signed certificate for 127.0.0.1/localhost that this user's .NET trusts.</summary>
    public static class TestCertificate
    {
        /// <summary>
        /// Created once, on first use of the class.
        /// </summary>
        public static readonly X509Certificate2 Server = Create();

        static X509Certificate2 Create()
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=ftprush-tests-localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            san.AddDnsName("localhost");
            req.CertificateExtensions.Add(san.Build());
            // Not a certificate authority; its key may sign and encipher.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            // Valid from five minutes ago, leaving room for small clock differences, for seven
            // days.
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // Earlier certificates with this subject are removed first, so repeated runs do
                // not pile them up in the store.
                foreach (var old in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=ftprush-tests-localhost", false))
                    store.Remove(old);
                // Only the public certificate goes into the root store.
                store.Add(X509CertificateLoader.LoadCertificate(cert.RawData));
            }
            // Reloads the certificate with its private key from a PFX export, keeping the key in
            // memory, so TLS servers can use it after the created one is disposed.
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.EphemeralKeySet);
        }
    }

    /// <summary>The sshd of .ci/start-sftp.sh (started here when it is not running), user sftptest.</summary>
    public static class SftpServer
    {
        public const string User = "sftptest", Password = "sftptest123", Home = "/tmp/ftprush-sftp/home";
        public const int Port = 2222;

        /// <summary>A new folder in the user's home that the user may change.</summary>
        public static string NewFolder()
        {
            // A refused connection means the sshd is not up, so the start script is run and
            // awaited.
            try { new TcpClient("127.0.0.1", Port).Dispose(); }
            catch (SocketException)
            {
                // Climbs from the test binaries' folder to the repository's .ci script.
                var script = Path.Combine(AppContext.BaseDirectory, "../../../../../.ci/start-sftp.sh");
                Process.Start("bash", script).WaitForExit();
            }
            var path = Path.Combine(Home, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            Share(path);
            return path;
        }

        /// <summary>Lets the SFTP user change what the tests made there.</summary>
        public static void Share(string path)
        {
            // Sets the same mode on the folder and on everything below it.
            foreach (var entry in Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories).Append(path))
                File.SetUnixFileMode(entry, (UnixFileMode)0x1FF);
        }
    }
}
