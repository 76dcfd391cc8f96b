/*
 * Runs one set of remote-browsing tests against an FTP, SFTP or HTTP server on the loopback
 * address, seeding a work folder with sub/inner.txt, a.txt and big.bin first. RemoteHarness starts
 * the server for the protocol, builds the matching ServerItem and stops the server in Dispose.
 * RemoteJobs holds the tests, and each small subclass binds them to one protocol, so xUnit runs
 * every test once per protocol. Tests log in through MainPage.Login, open Work, act on MainPage
 * and check the server's folder on disk. FTPS logins are checked separately, on a server made
 * inside each test.
 */
using System;
using System.IO;
using System.Linq;
using FTPRush.ViewModels;
using FTPRush.Views;
using PlatformStandIn;
using Xamarin.Forms;
using Xunit;

namespace FTPRush.Tests
{
    /// <summary>
    /// The app against a real FTP or SFTP server; Work is the remote folder each test starts in.
    /// </summary>
    public abstract class RemoteHarness : AppHarness
    {
        /// <summary>
        /// For SFTP both ftp and web stay null, and otherwise only one of them is set; Dispose and
        /// Refuse rely on this.
        /// </summary>
        protected readonly ServerItem Server;
        protected readonly string Work;
        protected readonly FtpServer ftp;
        protected readonly WebServer.WebFileServer web;

        protected RemoteHarness(Protocol protocol)
        {
            if (protocol == Protocol.HTTP || protocol == Protocol.HTTPS)
            {
                string root = NewFolder();
                // Work sits one level below the served root.
                Work = Path.Combine(root, "work");
                web = new WebServer.WebFileServer(root, FtpServer.User, FtpServer.Password);
                int port = FreePort();
                // HTTPS serves with the test certificate; HTTP passes null.
                web.StartAsync(port, protocol == Protocol.HTTPS ? TestCertificate.Server : null).Wait();
                Server = new ServerItem { Address = "127.0.0.1", Port = port.ToString(), Protocol = protocol, UserName = FtpServer.User, Password = FtpServer.Password };
            }
            else if (protocol == Protocol.SFTP)
            {
                // SFTP uses the shared sshd on its fixed port, with Work made inside the SFTP
                // user's home.
                Work = SftpServer.NewFolder();
                Server = new ServerItem { Address = "127.0.0.1", Port = SftpServer.Port.ToString(), Protocol = protocol, UserName = SftpServer.User, Password = SftpServer.Password };
            }
            else
            {
                // Any other protocol gets a plain FTP server in this process.
                ftp = new FtpServer(FtpMode.Plain, NewFolder());
                Work = Path.Combine(ftp.Root, "work");
                Server = new ServerItem { Address = "127.0.0.1", Port = ftp.Port.ToString(), Protocol = protocol, UserName = FtpServer.User, Password = FtpServer.Password };
            }
            // This also creates Work itself where it does not exist yet.
            Directory.CreateDirectory(Path.Combine(Work, "sub"));
            File.WriteAllText(Path.Combine(Work, "sub", "inner.txt"), "inner");
            File.WriteAllText(Path.Combine(Work, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(Work, "big.bin"), new string('x', 100000));
            // Runs after seeding so the SFTP user can change the seeded files too; it is applied
            // for every protocol.
            SftpServer.Share(Work);
        }

        public override void Dispose()
        {
            // Popups are cleared before the server in use is stopped; the SFTP server is left
            // running.
            base.Dispose();
            ftp?.Dispose();
            web?.StopAsync().Wait();
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and released for the web
            // server to bind.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Has the server refuse logins, or take them again.</summary>
        protected void Refuse(bool refuse)
        {
            // A password no login uses makes every later login fail until Refuse(false) restores
            // Server.Password.
            string password = refuse ? "refused-now" : Server.Password;
            if (web != null)
                web.Password = password;
            else if (ftp != null)
                FtpServer.Accepted = password;
            else
            {
                // For SFTP the account password itself is changed through chpasswd, fed one
                // user:password line on standard input.
                var chpasswd = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chpasswd") { RedirectStandardInput = true });
                chpasswd.StandardInput.WriteLine(SftpServer.User + ":" + password);
                chpasswd.StandardInput.Close();
                chpasswd.WaitForExit();
            }
        }

        protected MainViewModel Remote => Ui(() => MainPage.viewModel);
        protected string[] Names => Ui(() => Remote.Items.Select(i => i.Name).ToArray());

        /// <summary>Logs in as the app does and opens Work.</summary>
        protected void LoginToWork()
        {
            Ui(() => MainPage.Login(Server));
            // Waits until logged in and until no MessagePage remains open.
            WaitFor(() => Remote.IsLoggedIn && Popup<MessagePage>() == null);
            // Opens the row named after Work's last path segment in the listing the login shows.
            Select(MainPage, "ItemsListView", i => i.Name == Path.GetFileName(Work));
            WaitFor(() => Names.Contains("big.bin"));
        }
    }

    public abstract class RemoteJobs : RemoteHarness
    {
        protected RemoteJobs(Protocol protocol) : base(protocol) { }

        [Fact]
        public void LoginListsTheServer_AndBrowsesIntoFoldersUpAndHome()
        {
            LoginToWork();
            Assert.Equal(Server.Address, Ui(() => Remote.Title));
            Assert.True(Ui(() => Remote.IsEnabled));
            Assert.Equal(new[] { "sub", "a.txt", "big.bin" }, Names);

            Select(MainPage, "ItemsListView", i => i.Name == "sub");
            WaitFor(() => Names.SequenceEqual(new[] { "inner.txt" }));
            Tap(MainPage, "up");
            WaitFor(() => Names.Contains("big.bin"));
            File.WriteAllText(Path.Combine(Work, "new.txt"), "n");
            var loading = new System.Collections.Generic.List<bool>();
            // Records every IsLoadingDir change, so the refresh must set it true and then false,
            // once each.
            Remote.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(MainViewModel.IsLoadingDir)) loading.Add(Remote.IsLoadingDir); };
            Tap(MainPage, "refresh");
            WaitFor(() => Names.Contains("new.txt"));
            Assert.Equal(new[] { true, false }, loading);
            Tap(MainPage, "home");
            // Home goes to the server root "/".
            WaitFor(() => Remote.Client.CurrentDir == "/");
        }

        [Fact]
        public void CreateRenameDeleteOne_AndDeleteSelected()
        {
            LoginToWork();
            Tap(MainPage, "create");
            EnterName("made");
            WaitFor(() => Names.Contains("made"));
            Assert.True(Directory.Exists(Path.Combine(Work, "made")));
            // IsDirectoryExist and IsFileExist tell folders from files: made counts as a folder
            // and not as a file.
            Assert.True(Remote.IsDirectoryExist("made") && Remote.IsFileExist("a.txt") && !Remote.IsFileExist("made"));

            Answer("Rename");
            TapRowAction(MainPage, "ItemsListView", "a.txt");
            EnterName("b.txt");
            WaitFor(() => Names.Contains("b.txt"));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(Work, "b.txt")));

            Answer("Delete", true);
            // Deleting sub removes inner.txt with it.
            TapRowAction(MainPage, "ItemsListView", "sub");
            WaitFor(() => !Names.Contains("sub"));
            Assert.False(Directory.Exists(Path.Combine(Work, "sub")));

            // Cancel clears the tick, so only the row chosen afterwards is deleted.
            Tap(MainPage, "select");
            Select(MainPage, "ItemsListView", i => i.Name == "b.txt");
            Tap(MainPage, "cancel");
            Tap(MainPage, "select");
            Select(MainPage, "ItemsListView", i => i.Name == "made");
            Answer(true);
            Tap(MainPage, "delete");
            WaitFor(() => !Names.Contains("made"));
            Assert.True(File.Exists(Path.Combine(Work, "b.txt")));

            Tap(MainPage, "select");
            Tap(MainPage, "select_all");
            Answer(true);
            Tap(MainPage, "delete");
            // Waits for both the empty list and the end of select mode.
            WaitFor(() => Names.Length == 0 && !Remote.Select);
            Assert.Empty(Directory.GetFileSystemEntries(Work));
        }

        [Fact]
        public void ANewSortReloadsTheList()
        {
            LoginToWork();
            Tap(MainPage, "sort");
            Ui(() =>
            {
                // Sets the radios' IsChecked directly, clearing the old choice as well, instead of
                // tapping their rows.
                var popup = Popup<SortPage>();
                ((RadioBehavior)popup.FindByName("BySize")).IsChecked = true;
                ((RadioBehavior)popup.FindByName("ByName")).IsChecked = false;
                ((RadioBehavior)popup.FindByName("Descending")).IsChecked = true;
                ((RadioBehavior)popup.FindByName("Ascending")).IsChecked = false;
                ((IButtonController)Tree(popup).OfType<ImageButton>().First()).SendClicked();
            });
            // big.bin (100000 bytes) precedes a.txt (5 bytes), with the folder first.
            WaitFor(() => Names.SequenceEqual(new[] { "sub", "big.bin", "a.txt" }));
        }

        [Fact]
        public void AWrongPasswordShowsTheRefusalAndStaysLoggedOut()
        {
            var server = Server;
            server.Password = "wrong";
            Ui(() => MainPage.Login(server));
            // Waits for the login popup to close and a toast to be logged.
            WaitFor(() => Popup<MessagePage>() == null && Host.Log.Any(l => l.StartsWith("toast:")));
            Assert.False(Ui(() => Remote.IsLoggedIn));
        }
    }

    public class FtpRemoteTests : RemoteJobs
    {
        public FtpRemoteTests() : base(Protocol.FTP) { }
    }

    public class SftpRemoteTests : RemoteJobs
    {
        public SftpRemoteTests() : base(Protocol.SFTP) { }
    }

    public class WebRemoteTests : RemoteJobs
    {
        public WebRemoteTests() : base(Protocol.HTTP) { }
    }

    public class FtpsLoginTests : AppHarness
    {
        [Theory]
        [InlineData(FtpMode.Explicit, Protocol.FTPSE)]
        [InlineData(FtpMode.Implicit, Protocol.FTPSI)]
        public void LoginAndListOverFtps(FtpMode mode, Protocol protocol)
        {
            // using var stops the server when the test ends.
            using var ftp = new FtpServer(mode, NewFolder());
            File.WriteAllText(Path.Combine(ftp.Root, "secure.txt"), "s");
            Ui(() => MainPage.Login(new ServerItem { Address = "127.0.0.1", Port = ftp.Port.ToString(), Protocol = protocol, UserName = FtpServer.User, Password = FtpServer.Password }));
            WaitFor(() => MainPage.viewModel.IsLoggedIn && MainPage.viewModel.Items.Any(i => i.Name == "secure.txt"));
        }
    }
}
