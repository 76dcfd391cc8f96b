/*
 * Covers jobs that only the web file server offers: image thumbnails and the image viewer, media
 * and document links, share links with a limit, a password and an expiry, and logging in again
 * after the server forgets its sessions. The constructor writes six files into Work before logging
 * in, so they appear in the first listing. Each URL the app produces is checked by fetching it
 * with a shared HttpClient and comparing the body with the file's known content. Pages are read
 * from the top of the remote page's navigation stack, and platform calls are read from the harness
 * log. HttpsLoginTests only logs in and lists over HTTPS.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using FTPRush.ViewModels;
using FTPRush.Views;
using PlatformStandIn;
using Xamarin.Forms;
using Xunit;

namespace FTPRush.Tests
{
    /// <summary>The jobs that only the web file server offers.</summary>
    public class WebTests : RemoteHarness
    {
        /// <summary>
        /// A single static client is reused by every test.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        public WebTests() : base(Protocol.HTTP)
        {
            // Each file's content is its name with a prefix, so a fetched body shows which file a
            // URL points to.
            foreach (var name in new[] { "p1.jpg", Amp, "p3.gif", "v.mp4", "s.mp3", "doc.pdf" })
                File.WriteAllText(Path.Combine(Work, name), "content of " + name);
            LoginToWork();
        }

        // A name that is only found when it is escaped in the query.
        const string Amp = "p2 tom & jerry.png";

        /// <summary>
        /// The top of the remote page's navigation stack, read again on each use.
        /// </summary>
        Page Shown => Ui(() => MainPage.Navigation.NavigationStack.Last());

        /// <summary>
        /// Returns the text after the "kind: " prefix of the last matching log line. Last throws if
        /// no line matches.
        /// </summary>
        string LastLogged(string kind) => Host.Log.Last(l => l.StartsWith(kind + ": ")).Substring(kind.Length + 2);

        [Fact]
        public void ImagesGetThumbnails_AndTheImageViewStepsThroughTheFolder()
        {
            // The wait covers every item whose name starts with p.
            WaitFor(() => Remote.Items.Where(i => i.Name.StartsWith("p")).All(i => i.Image is UriImageSource));
            var thumb = Ui(() => ((UriImageSource)Remote.Items.Single(i => i.Name == Amp).Image).Uri);
            Assert.Contains("/thumbimg/", thumb.AbsolutePath);
            // Fetching the thumbnail URL must return that file's own content.
            Assert.Equal("content of " + Amp, http.GetStringAsync(thumb).Result);

            Select(MainPage, "ItemsListView", i => i.Name == Amp);
            WaitFor(() => Shown is ImageViewPage);
            var view = Shown;
            string Name() => Ui(() => ((Label)view.FindByName("FileNameLabel")).Text);
            bool Enabled(string button) => Ui(() => ((Button)view.FindByName(button)).IsEnabled);
            // The Amp file sits between p1.jpg and p3.gif among the images, so both buttons start
            // enabled.
            Assert.True(Enabled("Previous") && Enabled("Next"));

            Click(Ui(() => view.FindByName("Next")));
            Assert.Equal("p3.gif", Name());
            // Next is disabled on the last image, and Previous on the first.
            Assert.False(Enabled("Next"));
            string Shows() => http.GetStringAsync(Ui(() => ((UriImageSource)((Image)view.FindByName("image")).Source).Uri)).Result;
            Assert.Equal("content of p3.gif", Shows());

            Click(Ui(() => view.FindByName("Previous")));
            Assert.Equal("content of " + Amp, Shows());
            Click(Ui(() => view.FindByName("Previous")));
            Assert.Equal("p1.jpg", Name());
            Assert.False(Enabled("Previous"));
            Click(Ui(() => view.FindByName("Next")));
            Assert.Equal((Amp, "content of " + Amp), (Name(), Shows()));
        }

        [Fact]
        public void MediaOnAndroidGoesToThePlayerWithAUrlThatFetchesTheFile()
        {
            Select(MainPage, "ItemsListView", i => i.Name == "v.mp4");
            // Outside iOS, media rows log a video or audio URL, and fetching that URL must return
            // the file.
            Assert.Equal("content of v.mp4", http.GetStringAsync(LastLogged("video")).Result);
            Select(MainPage, "ItemsListView", i => i.Name == "s.mp3");
            Assert.Equal("content of s.mp3", http.GetStringAsync(LastLogged("audio")).Result);
        }

        [Fact]
        public void OnIosMediaAndDocumentsOpenInThePreviewPage_AndVlcWhenInstalled()
        {
            // On iOS a document opens in the preview page, and the URL of its web view fetches the
            // file.
            Host.RuntimePlatform = Device.iOS;
            Select(MainPage, "ItemsListView", i => i.Name == "doc.pdf");
            WaitFor(() => Shown is PreviewPage);
            var url = Ui(() => ((DocumentWebView)Shown.FindByName("documentWebView")).Uri);
            Assert.Equal("content of doc.pdf", http.GetStringAsync(url).Result);

            // The player counts as installed only inside try, and finally resets it so that other
            // tests see it absent.
            Host.VlcInstalled = true;
            try
            {
                // This answer picks the external player from the prompt that offers it once it is
                // installed.
                Answer("VLC Player");
                Select(MainPage, "ItemsListView", i => i.Name == "v.mp4");
                WaitFor(() => Host.Log.Any(l => l.StartsWith("vlc: ")));
                Assert.Equal("content of v.mp4", http.GetStringAsync(LastLogged("vlc")).Result);
            }
            finally
            {
                Host.VlcInstalled = false;
            }
        }

        /// <summary>
        /// Opens the share page for the Amp file and waits until the page's WebStatus field is
        /// filled.
        /// </summary>
        WebLinkPage OpenShare()
        {
            Answer("Share");
            TapRowAction(MainPage, "ItemsListView", Amp);
            WaitFor(() => Shown is WebLinkPage);
            var page = (WebLinkPage)Shown;
            WaitFor(() => Field<WebLinkStatus>(page, "WebStatus") != null);
            return page;
        }

        [Fact]
        public void ShareMakesAWebLink_ThatIsReadBack_AndSharedAsText()
        {
            var page = OpenShare();
            // The expiry is set as a date and a time of day, and the read-back value must equal
            // both parts together.
            var expiry = new DateTime(2030, 5, 6, 7, 8, 9);
            Ui(() =>
            {
                ((Switch)page.FindByName("WebLinkSwitch")).IsToggled = true;
                ((Switch)page.FindByName("LimitSwitch")).IsToggled = true;
                ((Entry)page.FindByName("LimitEntry")).Text = "3";
                ((Switch)page.FindByName("PassSwitch")).IsToggled = true;
                ((Entry)page.FindByName("PassEntry")).Text = "pw";
                ((Switch)page.FindByName("ExpireSwitch")).IsToggled = true;
                ((DatePicker)page.FindByName("MyDatePicker")).Date = expiry.Date;
                ((TimePicker)page.FindByName("MyTimePicker")).Time = expiry.TimeOfDay;
                // Turning expiry on shows the date picker layout.
                Assert.True(((StackLayout)page.FindByName("DatePickerLayout")).IsVisible);
            });
            Click(Ui(() => page.FindByName("OKButton")));
            WaitFor(() => Shown is SharePage);
            Click(Ui(() => Tree(Shown).OfType<Button>().Single(b => b.Text == "Share")));
            // The shared text is the link itself, and the password is added to it as a download
            // query parameter.
            string link = LastLogged("share text");
            Assert.Equal("content of " + Amp, http.GetStringAsync(link + "&downloadpass=pw").Result);
            // The realfilename value in the link's query must decode back to the original name,
            // with its space and ampersand.
            Assert.Equal(Amp, System.Web.HttpUtility.ParseQueryString(new Uri(link).Query)["realfilename"]);

            Click(Ui(() => Tree(Shown).OfType<Button>().Single(b => b.Text == "OK")));
            var status = Field<WebLinkStatus>(OpenShare(), "WebStatus");
            // The link has been used for one download, so the limit of 3 reads back as 2.
            Assert.Equal((true, "2", "pw", true, expiry), (status.Enable, status.Limit, status.Pass, status.EnableExpire, status.DateTime));

            // With no expiry the server leaves that field empty, and the password is still read back.
            page = (WebLinkPage)Shown;
            Ui(() => ((Switch)page.FindByName("ExpireSwitch")).IsToggled = false);
            Click(Ui(() => page.FindByName("OKButton")));
            WaitFor(() => Shown is SharePage);
            Click(Ui(() => Tree(Shown).OfType<Button>().Single(b => b.Text == "OK")));
            status = Field<WebLinkStatus>(OpenShare(), "WebStatus");
            Assert.Equal(("pw", false), (status.Pass, status.EnableExpire));

            page = (WebLinkPage)Shown;
            Ui(() => ((Switch)page.FindByName("WebLinkSwitch")).IsToggled = false);
            Click(Ui(() => page.FindByName("OKButton")));
            WaitFor(() => Shown is MainPage);
            // Turning the link off returns to the remote page, and reopening the share page shows
            // the link disabled.
            Assert.False(Field<WebLinkStatus>(OpenShare(), "WebStatus").Enable);
        }

        [Fact]
        public void ALostSessionIsAnsweredSessionExpired_AndTheAppLogsInAgain()
        {
            // The server drops all sessions. Listing a file written afterwards needs a new login.
            web.ForgetSessions();
            File.WriteAllText(Path.Combine(Work, "later.txt"), "l");
            Tap(MainPage, "refresh");
            WaitFor(() => Names.Contains("later.txt"));
        }
    }

    public class HttpsLoginTests : RemoteHarness
    {
        public HttpsLoginTests() : base(Protocol.HTTPS) { }

        [Fact]
        public void LoginAndListOverHttps() => LoginToWork();
    }
}
