/*
 * Exercises the local file page against real files in the app's download folder: listing,
 * browsing, creating, renaming, deleting, sorting and sharing. It also covers the folder and
 * upload pickers and some WingHelper and SortType rules. Each test starts from a folder holding
 * docs/inner.txt, b.mp4 and a.txt, made by the constructor and loaded with a refresh. Dialog
 * answers are queued with Answer before the tap that opens the dialog, because the app takes them
 * as the dialogs appear.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FTPRush.ViewModels;
using FTPRush.Views;
using PlatformStandIn;
using Xamarin.Forms;
using Xunit;

namespace FTPRush.Tests
{
    public class LocalTests : AppHarness
    {
        LocalFileViewModel Local => ViewModel<LocalFileViewModel>(LocalPage);

        /// <summary>
        /// Names in list order, read on the UI side.
        /// </summary>
        string[] Names => Ui(() => Local.Items.Select(i => i.Name).ToArray());

        public LocalTests()
        {
            Directory.CreateDirectory(Download + "docs");
            File.WriteAllText(Download + "docs/inner.txt", "inner");
            File.WriteAllText(Download + "b.mp4", "video!");
            File.WriteAllText(Download + "a.txt", "a");
            // The base constructor started the App before these files existed, so the list is
            // reloaded to show them.
            Tap(LocalPage, "refresh");
        }

        /// <summary>
        /// Ticks one sort key and one direction on the open SortPage, then clicks its first
        /// ImageButton to apply them.
        /// </summary>
        static void Sort(string by, string order)
        {
            var popup = Popup<SortPage>();
            Ui(() =>
            {
                foreach (var name in new[] { by, order })
                {
                    var behavior = (RadioBehavior)popup.FindByName(name);
                    // Single requires exactly one StackLayout to carry that behavior; its last
                    // gesture recognizer is fired as the user's tap on the radio row.
                    var layout = Tree(popup).OfType<StackLayout>().Single(l => l.Behaviors.Contains(behavior));
                    ((TapGestureRecognizer)layout.GestureRecognizers.Last()).SendTapped(layout);
                }
                ((IButtonController)Tree(popup).OfType<ImageButton>().First()).SendClicked();
            });
        }

        [Fact]
        public void ListsTheDownloadFolder_BrowsesUpHomeAndIntoFolders_AndStopsAtTheRoot()
        {
            // Folders come before files, so docs heads the list.
            Assert.Equal(new[] { "docs", "a.txt", "b.mp4" }, Names);
            Assert.Equal(Download, Ui(() => Local.Title));

            Select(LocalPage, "ItemsListView", i => i.Name == "docs");
            Assert.Equal(new[] { "inner.txt" }, Names);
            // An opened folder gives a CurrentDir with a trailing separator.
            Assert.Equal(Download + "docs" + Path.DirectorySeparatorChar, Ui(() => Local.CurrentDir));

            Tap(LocalPage, "home");
            Tap(LocalPage, "up");
            // Home returns to the download folder and one step up reaches the storage folder; the
            // second up leaves CurrentDir unchanged there, so storage acts as the root.
            Assert.Equal(WingHelper.WithSeparator(Storage), Ui(() => Local.CurrentDir));
            Tap(LocalPage, "up");
            Assert.Equal(WingHelper.WithSeparator(Storage), Ui(() => Local.CurrentDir));

            // At the root, Back brings up a confirmation alert; the queued false declines it.
            Answer(false);
            Host.Back();
            WaitFor(() => Host.Log.Any(l => l.StartsWith("alert: Confirm: Are you sure")));
        }

        [Fact]
        public void CreateFolder_AnEmptyNameMakesNothing()
        {
            // The queued answer picks Create Folder from the action sheet that add opens.
            Answer("Create Folder");
            Tap(LocalPage, "add");
            EnterName("");
            // The empty name leaves the three entries as they were; the count is read at once, not
            // waited for.
            Assert.Equal(3, Names.Length);

            Answer("Create Folder");
            Tap(LocalPage, "add");
            EnterName("new");
            WaitFor(() => Names.Contains("new"));
            Assert.True(Directory.Exists(Download + "new"));
        }

        [Fact]
        public void SelectAllAndDeleteSelected_AfterTheConfirm()
        {
            Tap(LocalPage, "select");
            Select(LocalPage, "ItemsListView", i => i.Name == "a.txt");
            // Declining the confirm leaves select mode on and the file in place.
            Answer(false);
            Tap(LocalPage, "delete");
            Assert.True(Ui(() => Local.Select));
            Assert.True(File.Exists(Download + "a.txt"));

            // Cancel clears the tick, so only the row chosen afterwards is deleted.
            Tap(LocalPage, "cancel");
            Tap(LocalPage, "select");
            Select(LocalPage, "ItemsListView", i => i.Name == "b.mp4");
            Answer(true);
            Tap(LocalPage, "delete");
            WaitFor(() => !Names.Contains("b.mp4"));
            Assert.True(File.Exists(Download + "a.txt"));

            // Select all also covers docs, and the folder goes with its contents: the download
            // folder ends empty and select mode ends.
            Tap(LocalPage, "select");
            Tap(LocalPage, "select_all");
            Answer(true);
            Tap(LocalPage, "delete");
            WaitFor(() => Names.Length == 0);
            Assert.Empty(Directory.GetFileSystemEntries(Download));
            Assert.False(Ui(() => Local.Select));
        }

        [Fact]
        public void SortPageRadiosPickTheOrder()
        {
            Tap(LocalPage, "sort");
            Sort("BySize", "Descending");
            // b.mp4 holds 6 bytes and a.txt 1, so descending size puts b.mp4 first, with the
            // folder still ahead of both.
            Assert.Equal(new[] { "docs", "b.mp4", "a.txt" }, Names);
            // Once the popup has closed, Popup<SortPage>() is null and the ?. chain falls back to
            // false.
            Assert.False(Ui(() => ((RadioBehavior)Popup<SortPage>()?.FindByName("ByName"))?.IsChecked ?? false));

            Tap(LocalPage, "sort");
            // Reopening the popup shows the last choice ticked.
            Assert.True(Ui(() => ((RadioBehavior)Popup<SortPage>().FindByName("BySize")).IsChecked));
            Sort("ByType", "Ascending");
            // The expected order matches ordering by extension, with mp4 before txt.
            Assert.Equal(new[] { "docs", "b.mp4", "a.txt" }, Names);
        }

        [Fact]
        public void RowActions_DeleteAFolderWithItsContents_RenameAndOpenWith()
        {
            // Two answers: Delete from the row's action sheet, then true for the confirm.
            Answer("Delete", true);
            TapRowAction(LocalPage, "ItemsListView", "docs");
            WaitFor(() => !Names.Contains("docs"));
            Assert.False(Directory.Exists(Download + "docs"));

            Answer("Rename");
            TapRowAction(LocalPage, "ItemsListView", "a.txt");
            // Renaming to the current name closes the popup and leaves the file where it was.
            EnterName("a.txt");
            WaitFor(() => Popup<RenamePage>() == null);
            Assert.True(File.Exists(Download + "a.txt"));

            Answer("Rename");
            TapRowAction(LocalPage, "ItemsListView", "a.txt");
            EnterName("c.txt");
            WaitFor(() => Names.Contains("c.txt"));
            // The renamed file keeps its contents.
            Assert.Equal("a", File.ReadAllText(Download + "c.txt"));

            Answer("Open with");
            TapRowAction(LocalPage, "ItemsListView", "c.txt");
            WaitFor(() => Logged("share file", Download + "c.txt"));

            Answer("Upload");
            TapRowAction(LocalPage, "ItemsListView", "c.txt");
            // Upload with no logged-in server only shows a toast.
            WaitFor(() => Logged("toast", "Please Log in first!"));
        }

        [Fact]
        public void AddFromAlbumsCopiesPathsAndStreams_AndOthersOnIosCopiesThePickedFile()
        {
            var picked = Path.Combine(Storage, "picked.jpg");
            File.WriteAllText(picked, "jpeg");
            // The first pick has only a path and is copied from that file; the second has a
            // stream, whose bytes are written under the path's file name.
            Host.AlbumPick = new List<UploadParam>
            {
                new UploadParam { filepath = picked },
                new UploadParam { filepath = "/album/stream.png", stream = new MemoryStream(new byte[] { 1, 2, 3 }) },
            };
            Answer("From albums");
            Tap(LocalPage, "add");
            WaitFor(() => Names.Contains("stream.png"));
            Assert.Equal("jpeg", File.ReadAllText(Download + "picked.jpg"));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Download + "stream.png"));

            // On iOS, Others picks Host.FilePick, and that file is copied into the download folder
            // under its own name.
            Host.RuntimePlatform = Device.iOS;
            File.WriteAllText(Path.Combine(Storage, "other.pdf"), "pdf");
            Host.FilePick = Path.Combine(Storage, "other.pdf");
            Answer("Others");
            Tap(LocalPage, "add");
            WaitFor(() => Names.Contains("other.pdf"));
        }

        [Fact]
        public void TappingAFileSharesItOnAndroid_AndPreviewsMediaOnIos()
        {
            Select(LocalPage, "ItemsListView", i => i.Name == "a.txt");
            // On Android the share is logged during the selection itself, so no wait is needed.
            Assert.True(Logged("share file", Download + "a.txt"));

            Host.RuntimePlatform = Device.iOS;
            Select(LocalPage, "ItemsListView", i => i.Name == "b.mp4");
            // On iOS a video opens a PreviewLocalPage whose web view points at the file.
            WaitFor(() => LocalPage.Navigation.NavigationStack.Last() is PreviewLocalPage);
            var preview = Ui(() => (PreviewLocalPage)LocalPage.Navigation.NavigationStack.Last());
            Assert.Equal(Download + "b.mp4", Ui(() => ((DocumentWebView)preview.FindByName("documentWebView")).Uri));
        }

        [Fact]
        public void SelectDownloadAndSelectUploadPopupsBrowseAndReturnTheirChoice()
        {
            // The returned task completes when the popup closes; Result is read only after select
            // has been tapped.
            var folder = SelectDownloadPage.GetDownloadDir(Ui(() => LocalPage.Navigation));
            var download = Popup<SelectDownloadPage>();
            Tap(download, "newdir");
            EnterName("target");
            WaitFor(() => Directory.Exists(Download + "target"));
            Select(download, "ItemsListView", i => i.Name == "target");
            // up and home return to the download folder, so target is opened again before it is
            // chosen.
            Tap(download, "up");
            Tap(download, "home");
            Select(download, "ItemsListView", i => i.Name == "target");
            Tap(download, "select");
            Assert.Equal(Download + "target" + Path.DirectorySeparatorChar, folder.Result);

            var uploads = SelectUploadPage.GetUploads(Ui(() => LocalPage.Navigation));
            var upload = Popup<SelectUploadPage>();
            Select(upload, "ItemsListView", i => i.Name == "a.txt");
            Tap(upload, "select");
            // Each chosen item's Name holds its full path.
            Assert.Equal(new[] { Download + "a.txt" }, uploads.Result.Select(i => i.Name));

            var cancelled = SelectUploadPage.GetUploads(Ui(() => LocalPage.Navigation));
            Tap(Popup<SelectUploadPage>(), "cancel");
            // Cancel completes the task with null.
            Assert.Null(cancelled.Result);
        }

        [Fact]
        public void MkDirIsTrueForAnExistingFolder()
        {
            Assert.True(WingHelper.MkDir(Download + "docs"));
            // A file already at that path makes MkDir return false.
            Assert.False(WingHelper.MkDir(Download + "a.txt"));
        }

        [Theory]
        [InlineData("clip.MP4", true, false, false, false)]
        [InlineData("song.flac", false, true, false, false)]
        [InlineData("paper.pdf", false, false, true, false)]
        [InlineData("photo.jpeg", false, false, false, true)]
        [InlineData("archive.zip", false, false, false, false)]
        public void FileTypesGoByExtension(string name, bool video, bool audio, bool doc, bool image)
        {
            // The extension decides the type regardless of case, as clip.MP4 shows; archive.zip is
            // none of the four.
            Assert.Equal((video, audio, doc, image),
                (WingHelper.IsVideoFile(name), WingHelper.IsAudioFile(name), WingHelper.IsDocFile(name), WingHelper.IsImageFile(name)));
        }

        [Fact]
        public void SortKeepsFoldersFirstInEitherOrder()
        {
            var items = new[]
            {
                new WingFileInfo { Name = "b.txt", Size = 1, Date = "2026-01-02 10:00" },
                new WingFileInfo { Name = "z", Dir = true, Date = "2020-01-01" },
                new WingFileInfo { Name = "A.doc", Size = 5, Date = "2026-01-01 10:00" },
                new WingFileInfo { Name = "y", Dir = true, Date = "2021-01-01" },
            };
            // Builds a SortType with the given key and order and joins the sorted names with
            // spaces.
            string Order(SortBy by, SortOrder order) => string.Join(" ", new SortType { sortBy = by, sortOder = order }.Sort(items).Select(i => i.Name));
            Assert.Equal("y z A.doc b.txt", Order(SortBy.ByName, SortOrder.Ascending));
            // Descending by name reverses the folders and the files each within its own group, so
            // y and z still come before every file.
            Assert.Equal("z y b.txt A.doc", Order(SortBy.ByName, SortOrder.Descending));
            // By size, b.txt (1) precedes A.doc (5).
            Assert.Equal("y z b.txt A.doc", Order(SortBy.BySize, SortOrder.Ascending));
            // Descending by date, b.txt (2026-01-02) precedes A.doc (2026-01-01), and y (2021)
            // precedes z (2020).
            Assert.Equal("y z b.txt A.doc", Order(SortBy.ByDate, SortOrder.Descending));
            // By type, doc precedes txt.
            Assert.Equal("y z A.doc b.txt", Order(SortBy.ByType, SortOrder.Ascending));
        }
    }
}
