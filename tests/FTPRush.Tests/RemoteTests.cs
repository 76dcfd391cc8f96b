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
    /// The Remote tab's jobs against a real server; Work is the folder each test starts in.
    /// </summary>
    public abstract class RemoteJobs : AppHarness
    {
        protected abstract ServerItem Server { get; }
        protected abstract string Work { get; }

        protected MainViewModel Remote => Ui(() => MainPage.viewModel);
        protected string[] Names => Ui(() => Remote.Items.Select(i => i.Name).ToArray());

        protected virtual void MakeRemoteFiles()
        {
            Directory.CreateDirectory(Path.Combine(Work, "sub"));
            File.WriteAllText(Path.Combine(Work, "sub", "inner.txt"), "inner");
            File.WriteAllText(Path.Combine(Work, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(Work, "big.bin"), new string('x', 100000));
        }

        /// <summary>Logs in as the app does and opens Work.</summary>
        protected void LoginToWork(ServerItem server = null)
        {
            MakeRemoteFiles();
            Ui(() => MainPage.Login(server ?? Server));
            WaitFor(() => Remote.IsLoggedIn && Popup<MessagePage>() == null);
            Select(MainPage, "ItemsListView", i => i.Name == Path.GetFileName(Work));
            WaitFor(() => Names.Contains("big.bin"));
        }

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
            Tap(MainPage, "refresh");
            WaitFor(() => Names.Contains("new.txt"));
            Tap(MainPage, "home");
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
            Assert.True(Remote.IsDirectoryExist("made") && Remote.IsFileExist("a.txt") && !Remote.IsFileExist("made"));

            Answer("Rename");
            TapRowAction(MainPage, "ItemsListView", "a.txt");
            EnterName("b.txt");
            WaitFor(() => Names.Contains("b.txt"));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(Work, "b.txt")));

            Answer("Delete", true);
            TapRowAction(MainPage, "ItemsListView", "sub");
            WaitFor(() => !Names.Contains("sub"));
            Assert.False(Directory.Exists(Path.Combine(Work, "sub")));

            Tap(MainPage, "select");
            Tap(MainPage, "select_all");
            Answer(true);
            Tap(MainPage, "delete");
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
                var popup = Popup<SortPage>();
                ((RadioBehavior)popup.FindByName("BySize")).IsChecked = true;
                ((RadioBehavior)popup.FindByName("ByName")).IsChecked = false;
                ((RadioBehavior)popup.FindByName("Descending")).IsChecked = true;
                ((RadioBehavior)popup.FindByName("Ascending")).IsChecked = false;
                ((IButtonController)Tree(popup).OfType<ImageButton>().First()).SendClicked();
            });
            WaitFor(() => Names.SequenceEqual(new[] { "sub", "big.bin", "a.txt" }));
        }

        [Fact]
        public void AWrongPasswordShowsTheRefusalAndStaysLoggedOut()
        {
            var server = Server;
            server.Password = "wrong";
            Ui(() => MainPage.Login(server));
            WaitFor(() => Host.Log.Any(l => l.StartsWith("toast:")));
            Assert.False(Ui(() => Remote.IsLoggedIn));
            Assert.Null(Popup<MessagePage>());
        }
    }

    public class FtpRemoteTests : RemoteJobs
    {
        protected readonly FtpServer Ftp = new FtpServer(FtpMode.Plain, NewFolder());
        protected override ServerItem Server => new ServerItem { Address = "127.0.0.1", Port = Ftp.Port.ToString(), Protocol = Protocol.FTP, UserName = FtpServer.User, Password = FtpServer.Password };
        protected override string Work => Path.Combine(Ftp.Root, "work");

        public override void Dispose()
        {
            base.Dispose();
            Ftp.Dispose();
        }
    }

    public class SftpRemoteTests : RemoteJobs
    {
        readonly string work = SftpServer.NewFolder();
        protected override ServerItem Server => new ServerItem { Address = "127.0.0.1", Port = SftpServer.Port.ToString(), Protocol = Protocol.SFTP, UserName = SftpServer.User, Password = SftpServer.Password };
        protected override string Work => work;

        protected override void MakeRemoteFiles()
        {
            base.MakeRemoteFiles();
            SftpServer.Share(work);
        }
    }

    public class FtpsLoginTests : AppHarness
    {
        [Theory]
        [InlineData(FtpMode.Explicit, Protocol.FTPSE)]
        [InlineData(FtpMode.Implicit, Protocol.FTPSI)]
        public void LoginAndListOverFtps(FtpMode mode, Protocol protocol)
        {
            using var ftp = new FtpServer(mode, NewFolder());
            File.WriteAllText(Path.Combine(ftp.Root, "secure.txt"), "s");
            Ui(() => MainPage.Login(new ServerItem { Address = "127.0.0.1", Port = ftp.Port.ToString(), Protocol = protocol, UserName = FtpServer.User, Password = FtpServer.Password }));
            WaitFor(() => MainPage.viewModel.IsLoggedIn && MainPage.viewModel.Items.Any(i => i.Name == "secure.txt"));
        }
    }
}
