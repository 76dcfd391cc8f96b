/*
 * Drives the server list, the server details page and the settings tab through the app harness,
 * then calls Restart to check that each change is read back. Pages are read through Ui, which
 * returns the value of its lambda, and WaitFor polls a condition before the next step runs.
 * OpenDetails is the shared way into the details page, either by the add button or by tapping a
 * row, and it returns the page once the navigation stack shows it. Several tests call Single on
 * the server list, so they expect the single demo server that the first test checks for.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FTPRush.ViewModels;
using FTPRush.Views;
using PlatformStandIn;
using Xamarin.Forms;
using Xunit;

namespace FTPRush.Tests
{
    public class ServersAndSettingTests : AppHarness
    {
        /// <summary>
        /// An expression-bodied property, so it is read again through Ui on every use and always
        /// gives the page currently set as MainPage.
        /// </summary>
        NavigationPage Navigation => Ui(() => (NavigationPage)Application.Current.MainPage);

        /// <summary>
        /// A null item takes the add path by clicking the first ImageButton in the servers page
        /// tree. Otherwise the row at the item's index in the view model list is tapped, so the
        /// item must be in Items, or IndexOf returns -1.
        /// </summary>
        ServerDetailsPage OpenDetails(ServerItem item)
        {
            if (item == null)
                Ui(() => ((IButtonController)Tree(ServersPage).OfType<ImageButton>().First()).SendClicked());
            else
                Ui(() => ((ListView)ServersPage.FindByName("ServerListView")).NotifyRowTapped(ServersPage.ViewModel.Items.IndexOf(item), null));
            // The push is awaited before the cast below, which would throw if the current page
            // were still another page.
            WaitFor(() => Navigation.CurrentPage is ServerDetailsPage);
            return Ui(() => (ServerDetailsPage)Navigation.CurrentPage);
        }

        [Fact]
        public void FirstRunSeedsTheDemoServer_AndADeletedListStaysEmptyAfterRestart()
        {
            var demo = Ui(() => ServersPage.ViewModel.Items.Single());
            Assert.Equal("demo.example", demo.Address);

            var details = OpenDetails(demo);
            Click(Ui(() => details.FindByName("ButtonDelete")));
            // Deleting pops back to the root page, and this wait keeps Restart from running before
            // the delete has finished.
            WaitFor(() => Navigation.CurrentPage is RootPage);

            Restart();
            // An empty list after Restart shows that the deletion was stored and that the demo
            // server was not seeded again.
            Assert.Empty(Ui(() => ServersPage.ViewModel.Items));
        }

        [Fact]
        public void AddedServerIsSaved_ConnectTriesIt_AndTheListIsReadBack()
        {
            var details = OpenDetails(null);
            Ui(() =>
            {
                ((Entry)details.FindByName("Url")).Text = "127.0.0.1";
                ((Entry)details.FindByName("Port")).Text = "1";
                ((Entry)details.FindByName("UserName")).Text = "me";
                ((Entry)details.FindByName("Password")).Text = "pw";
                // Picker index 3 is read back as SFTP by the assertion after Restart.
                Tree(details).OfType<Picker>().Single().SelectedIndex = 3;
            });
            Click(Ui(() => details.FindByName("ButtonConnect")));
            // Nothing is expected to answer on loopback port 1. The test waits for the switch to
            // the tab at index 1 and for a toast, then asserts that no login happened.
            WaitFor(() => App.m_rootPage.CurrentPage == App.m_rootPage.Children[1] && Host.Log.Any(l => l.StartsWith("toast:")));
            Assert.False(Ui(() => MainPage.viewModel.IsLoggedIn));

            Restart();
            // The new server is read as the last entry, after the seeded demo server.
            var added = Ui(() => ServersPage.ViewModel.Items.Last());
            Assert.Equal(("127.0.0.1", "1", Protocol.SFTP, "me"), (added.Address, added.Port, added.Protocol, added.UserName));
        }

        [Fact]
        public void EditChangesTheListedServer_AndAnEmptyFieldStopsConnect()
        {
            var demo = Ui(() => ServersPage.ViewModel.Items.Single());
            var details = OpenDetails(demo);
            // The demo server's protocol starts at picker index 0.
            Assert.Equal(0, Ui(() => Tree(details).OfType<Picker>().Single().SelectedIndex));
            Ui(() => ((Entry)details.FindByName("Url")).Text = "");
            // An empty address must keep Connect from leaving the details page.
            Click(Ui(() => details.FindByName("ButtonConnect")));
            Assert.IsType<ServerDetailsPage>(Ui(() => Navigation.CurrentPage));

            Ui(() =>
            {
                ((Entry)details.FindByName("Url")).Text = "127.0.0.1";
                ((Entry)details.FindByName("Port")).Text = "1";
                Tree(details).OfType<Picker>().Single().SelectedIndex = 4;
            });
            // Before Connect is pressed, the entries and picker already write into the listed item
            // itself, and index 4 reads as HTTP.
            Assert.Equal(("127.0.0.1", Protocol.HTTP), (demo.Address, demo.Protocol));
            Click(Ui(() => details.FindByName("ButtonConnect")));
            WaitFor(() => Navigation.CurrentPage is RootPage);

            Restart();
            var edited = Ui(() => ServersPage.ViewModel.Items.Single());
            Assert.Equal(("127.0.0.1", "1", Protocol.HTTP), (edited.Address, edited.Port, edited.Protocol));

            // A new server whose port was never typed into is not saved or tried either.
            details = OpenDetails(null);
            Ui(() =>
            {
                ((Entry)details.FindByName("Url")).Text = "127.0.0.1";
                ((Entry)details.FindByName("UserName")).Text = "me";
                ((Entry)details.FindByName("Password")).Text = "pw";
            });
            Click(Ui(() => details.FindByName("ButtonConnect")));
            // The page stays open and the list still holds one server, so the half-filled entry
            // was neither added nor tried.
            Assert.IsType<ServerDetailsPage>(Ui(() => Navigation.CurrentPage));
            Assert.Single(Ui(() => ServersPage.ViewModel.Items));
        }

        [Fact]
        public void ConnectButtonOnARowSwitchesToTheRemoteTabAndLogsIn()
        {
            Ui(() =>
            {
                var list = (ListView)ServersPage.FindByName("ServerListView");
                var demo = ServersPage.ViewModel.Items.Single();
                // The item itself is changed so that the row's own connect button targets a
                // loopback port when it is clicked.
                demo.Address = "127.0.0.1";
                demo.Port = "1";
                ((IButtonController)Tree(Row(list, demo)).OfType<ImageButton>().Single()).SendClicked();
            });
            WaitFor(() => App.m_rootPage.CurrentPage == App.m_rootPage.Children[1]);
            // The toast is awaited separately, after the switch to the tab at index 1.
            WaitFor(() => Host.Log.Any(l => l.StartsWith("toast:")));
        }

        [Fact]
        public void TimeOutAndTapActionLastAcrossARestart()
        {
            // Each setting opens its own popup. The popup's single Entry or Picker is set, and its
            // single Button confirms the change.
            TapCell(SettingPage, "Connection Time Out(Seconds)");
            Ui(() =>
            {
                var popup = Popup<SettingTimeOutPage>();
                Tree(popup).OfType<Entry>().Single().Text = "45";
                ((IButtonController)Tree(popup).OfType<Button>().Single()).SendClicked();
            });
            TapCell(SettingPage, "Action When Tap Remote File:");
            Ui(() =>
            {
                var popup = Popup<SettingClickActionPage>();
                Tree(popup).OfType<Picker>().Single().SelectedIndex = 1;
                ((IButtonController)Tree(popup).OfType<Button>().Single()).SendClicked();
            });
            // The tap action is shown as the Detail of the last TextCell in the table's first
            // section.
            Assert.Equal("Download", Ui(() => Tree(SettingPage).OfType<TableView>().Single().Root[0].OfType<TextCell>().Last().Detail));

            Restart();
            // Both values are read from SettingViewModel.Instance after Restart.
            Assert.Equal((45, ClickAction.Download), Ui(() => (SettingViewModel.Instance().TimeOut, SettingViewModel.Instance().ClickAction)));
        }

        [Theory]
        [InlineData(Protocol.FTP)]
        [InlineData(Protocol.SFTP)]
        [InlineData(Protocol.HTTP)]
        public void TheTimeOutBoundsTheLoginAndATransfersConnect_ToAServerThatNeverAnswers(Protocol protocol)
        {
            // Port 0 lets the OS choose a free port. Nothing ever calls Accept, so a connection
            // can open at the TCP level but no byte is ever sent back.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                int port = ((IPEndPoint)silent.LocalEndpoint).Port;
                // A one second time out lets the login give up well inside the ten second wait
                // below.
                Ui(() => SettingViewModel.Instance().TimeOut = 1);
                Ui(() => MainPage.Login(new ServerItem { Address = "127.0.0.1", Port = port.ToString(), Protocol = protocol, UserName = "me", Password = "pw" }));
                WaitFor(() => Host.Log.Any(l => l.StartsWith("toast:")), 10);
                // For HTTP, Host carries a URL with scheme and port; FTP and SFTP take the bare
                // address and use Port.
                var task = new TransferItem { Host = protocol == Protocol.HTTP ? "http://127.0.0.1:" + port : "127.0.0.1", Port = port, Protocol = protocol, UserName = "me", Password = "pw" };
                // Wait only throws when the task faults. If the connect simply hung, Wait would
                // return false after ten seconds and this assertion would fail, so the failure
                // must come inside that limit.
                Assert.Throws<AggregateException>(() => task.Reset().Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // Stopped in finally so the port is freed even when an assertion fails.
                silent.Stop();
            }
        }

        [Fact]
        public void VersionShowsTheAboutPopupUntilItsButtonClosesIt()
        {
            TapCell(SettingPage, "Version");
            var about = Popup<AboutPage>();
            // The label must read "Version " followed by the view model's version string.
            Assert.Equal("Version " + SettingViewModel.Instance().Version, Ui(() => ((Label)about.FindByName("VersionLabel")).Text));
            Click(Ui(() => Tree(about).OfType<Button>().Single()));
            // A null popup shows the button closed it.
            Assert.Null(Popup<AboutPage>());
        }

        [Fact]
        public void HelpShowsTheBundledHelpPage_AndContactOpensMail()
        {
            TapCell(SettingPage, "Help");
            WaitFor(() => Navigation.CurrentPage is HelpPage);
            // The source must be a file URL, because its local path is read straight from disk
            // below.
            var url = Ui(() => ((UrlWebViewSource)((WebView)Navigation.CurrentPage.FindByName("webview")).Source).Url);
            Assert.Contains("Transfer", File.ReadAllText(new Uri(url).LocalPath));

            TapCell(SettingPage, "Contact");
            // Contact is checked only by the harness log showing an open request with a mailto
            // link.
            Assert.True(Logged("open", "mailto:support@ftpclient.example"));
        }

        [Fact]
        public void BackOnATabRootAsksToExit_YesQuitsAndNoStays()
        {
            // With false as the answer, Back must show the confirm alert and log no quit. With
            // true as the answer, the quit is logged.
            Answer(false);
            Host.Back();
            WaitFor(() => Host.Log.Any(l => l.StartsWith("alert: Confirm")));
            Assert.False(Logged("quit", "application"));

            Answer(true);
            Host.Back();
            WaitFor(() => Logged("quit", "application"));
        }

        [Fact]
        public void MenuPageEntriesSwitchTheTab()
        {
            Ui(() =>
            {
                // A fresh MenuPage is built, and selecting its list entry 1 must make the third
                // tab, at index 2, current.
                var menu = new MenuPage();
                var list = (ListView)menu.FindByName("ListViewMenu");
                list.SelectedItem = ((System.Collections.Generic.List<HomeMenuItem>)list.ItemsSource)[1];
            });
            Assert.Same(Ui(() => App.m_rootPage.Children[2]), Ui(() => App.m_rootPage.CurrentPage));
        }
    }
}
