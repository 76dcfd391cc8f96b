/*
 * Runs the same download, upload, conflict, preview and transfer-tab tests against FTP, SFTP and
 * the web server, through three subclasses that pass only the protocol. The TransferJobs
 * constructor logs in to the work folder, so every test starts on the remote listing. Tests start
 * jobs through the UI or through page methods, set the prompt answers with Answer before the step
 * that raises them, and then wait for transfer-tab items by name and state. Results are checked on
 * disk by comparing files in the Download folder with files in the remote Work folder.
 */
using System;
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
    public abstract class TransferJobs : RemoteHarness
    {
        protected TransferJobs(Protocol protocol) : base(protocol)
        {
            LoginToWork();
        }

        /// <summary>
        /// ToList copies the items into a new list, so a list already read does not grow as more
        /// tasks are added.
        /// </summary>
        protected List<TransferItem> Tasks => Ui(() => TransferPage.ViewModel.Items.ToList());

        /// <summary>
        /// Plain concatenation, so Download must end with a separator for the names to land inside
        /// it.
        /// </summary>
        string Local(string name) => Download + name;

        string RemoteFile(string name) => Path.Combine(Work, name);

        /// <summary>Picks the Download folder in the folder popup.</summary>
        void PickDownloadFolder()
        {
            // The popup opens after the step that asks for a folder, so it is awaited before its
            // select button is tapped.
            WaitFor(() => Popup<SelectDownloadPage>() != null);
            Tap(Popup<SelectDownloadPage>(), "select");
        }

        /// <summary>
        /// Passes once any item has this name and this state. A folder job is named after its
        /// folder, as sub and up show below.
        /// </summary>
        void WaitForTask(string name, TaskState state) =>
            WaitFor(() => TransferPage.ViewModel.Items.Any(t => t.Name == name && t.TaskState == state));

        [Fact]
        public void DownloadFileAndFolder_JoinTheTransferTab_AndTheLocalTabReloads()
        {
            // The answer picks Download from the row's menu, and the folder popup then picks where
            // the file goes.
            Answer("Download");
            TapRowAction(MainPage, "ItemsListView", "big.bin");
            PickDownloadFolder();
            WaitForTask("big.bin", TaskState.Succeed);
            var task = Tasks.Single();
            // The remote big.bin is 100000 bytes, as 30000 plus 70000 in the resume test shows,
            // and 100000 / 1024 = 97.656, which is shown as 97.66 KB.
            Assert.Equal(("100%", "97.66 KB/97.66 KB", "big.bin", "download.png"), (task.PercentString, task.TaskSize, task.RelativeFileName, task.Image));
            Assert.Equal(File.ReadAllText(RemoteFile("big.bin")), File.ReadAllText(Local("big.bin")));
            // The local tab reloads without being asked, since this wait only passes once its list
            // holds the new file.
            WaitFor(() => ViewModel<LocalFileViewModel>(LocalPage).Items.Any(i => i.Name == "big.bin"));

            // Select mode lets a folder row be picked and sent with the toolbar download button.
            Tap(MainPage, "select");
            Select(MainPage, "ItemsListView", i => i.Name == "sub");
            Tap(MainPage, "download");
            PickDownloadFolder();
            WaitForTask("sub", TaskState.Succeed);
            Assert.Equal("inner", File.ReadAllText(Local("sub/inner.txt")));
            // With every task finished, the active count is empty.
            Assert.Equal("", Ui(() => TransferPage.ViewModel.ActiveCount));

            // With the tap action set to Download, selecting a file row starts a download through
            // the folder popup instead of the preview shown in a later test.
            Ui(() => SettingViewModel.Instance().ClickAction = ClickAction.Download);
            Select(MainPage, "ItemsListView", i => i.Name == "a.txt");
            PickDownloadFolder();
            WaitForTask("a.txt", TaskState.Succeed);
            Assert.Equal("hello", File.ReadAllText(Local("a.txt")));
        }

        [Fact]
        public void UploadFromTheLocalTab_OneRowOrTheSelectedRows()
        {
            File.WriteAllText(Local("one.txt"), "1");
            File.WriteAllText(Local("two.txt"), "2");
            Directory.CreateDirectory(Local("three"));
            // Refreshed so that files written straight to disk show up as rows.
            Ui(() => LocalPage.Refresh());
            // Upload answers the row menu, and true answers the confirmation that follows.
            Answer("Upload", true);
            TapRowAction(LocalPage, "ItemsListView", "one.txt");
            WaitForTask("one.txt", TaskState.Succeed);

            Tap(LocalPage, "select");
            Select(LocalPage, "ItemsListView", i => i.Name == "two.txt");
            Select(LocalPage, "ItemsListView", i => i.Name == "three");
            // The multi-row upload asks for confirmation again.
            Answer(true);
            Tap(LocalPage, "upload");
            WaitForTask("two.txt", TaskState.Succeed);
            WaitForTask("three", TaskState.Succeed);
            // The folder three is empty, so only its existence on the remote side can be checked.
            Assert.Equal(("1", "2", true), (File.ReadAllText(RemoteFile("one.txt")), File.ReadAllText(RemoteFile("two.txt")), Directory.Exists(RemoteFile("three"))));
        }

        [Fact]
        public void ExistingLocalFile_ResumeContinuesIt_AndRenameWritesTheNewName()
        {
            // The local big.bin holds 30000 bytes against the remote 100000. Resume fetches only
            // the remaining 70000 and keeps the local prefix, giving 30000 z followed by 70000 x.
            File.WriteAllText(Local("big.bin"), new string('z', 30000));
            File.WriteAllText(Local("a.txt"), "old");
            Answer("Resume");
            // Passing the Download folder directly skips the folder popup.
            MainPage.DownloadFile("big.bin", Download, TaskType.DownloadFile);
            WaitForTask("big.bin", TaskState.Succeed);
            Assert.Equal(new string('z', 30000) + new string('x', 70000), File.ReadAllText(Local("big.bin")));

            Answer("Rename");
            Ui(() => MainPage.DownloadFile("a.txt", Download, TaskType.DownloadFile));
            EnterName("renamed.txt");
            WaitForTask("a.txt", TaskState.Succeed);
            // Rename leaves the old local a.txt untouched and writes the remote content under the
            // entered name.
            Assert.Equal(("old", "hello"), (File.ReadAllText(Local("a.txt")), File.ReadAllText(Local("renamed.txt"))));
        }

        [Fact]
        public void UploadFilesFoldersAndAlbumStreams_AndTheRemoteListReloads()
        {
            // Builds a two-level folder and a single file for the local-files upload path.
            Directory.CreateDirectory(Local("up/deep"));
            File.WriteAllText(Local("up/one.txt"), "1");
            File.WriteAllText(Local("up/deep/two.txt"), "2");
            File.WriteAllText(Local("new.txt"), "new");
            Ui(() => LocalPage.Refresh());

            Answer("Local Files");
            Tap(MainPage, "upload");
            WaitFor(() => Popup<SelectUploadPage>() != null);
            var popup = Popup<SelectUploadPage>();
            Select(popup, "ItemsListView", i => i.Name == "new.txt");
            // The folder row is marked by setting IsSelected on its WingFileInfo item instead of
            // going through Select.
            Ui(() => ((ListView)popup.FindByName("ItemsListView")).ItemsSource.Cast<WingFileInfo>().Single(i => i.Name == "up").IsSelected = true);
            Tap(popup, "select");
            WaitForTask("new.txt", TaskState.Succeed);
            WaitForTask("up", TaskState.Succeed);
            Assert.Equal(("new", "1", "2"), (File.ReadAllText(RemoteFile("new.txt")), File.ReadAllText(RemoteFile("up/one.txt")), File.ReadAllText(RemoteFile("up/deep/two.txt"))));
            // The remote listing reloads on its own once both uploads have finished.
            WaitFor(() => Names.Contains("new.txt") && Names.Contains("up"));

            // The album pick gives a path and an open stream, and only the last part of the path,
            // photo.jpg, becomes the remote name.
            Host.AlbumPick = new List<UploadParam> { new UploadParam { filepath = "/album/photo.jpg", stream = new MemoryStream(new byte[] { 7, 8, 9 }) } };
            Answer("From albums");
            Tap(MainPage, "upload");
            WaitForTask("photo.jpg", TaskState.Succeed);
            Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(RemoteFile("photo.jpg")));

            // On iOS the Others choice takes a file path from the platform file picker, so the
            // picked file is written under Storage first.
            Host.RuntimePlatform = Device.iOS;
            File.WriteAllText(Path.Combine(Storage, "picked.pdf"), "pdf");
            Host.FilePick = Path.Combine(Storage, "picked.pdf");
            Answer("Others");
            Tap(MainPage, "upload");
            WaitForTask("picked.pdf", TaskState.Succeed);
            Assert.Equal("pdf", File.ReadAllText(RemoteFile("picked.pdf")));

            // A remote file holds the folder's name: the folder is reported as not made until the
            // task is deleted.
            Directory.CreateDirectory(Storage + "/a.txt");
            Ui(() => MainPage.UploadDir(Storage + "/a.txt"));
            // The error text is awaited because the task does not reach a finished state by
            // itself.
            WaitFor(() => Tasks.Any(t => t.Name == "a.txt" && t.Error?.StartsWith("Failed to create dir") == true));
            var task = Tasks.Single(t => t.Name == "a.txt");
            Answer("Delete Task");
            TapTask("a.txt");
            // The task object taken before the delete is the one checked, because Delete Task
            // drops it from the list, as the last test shows.
            WaitFor(() => task.TaskState == TaskState.Cancel);
        }

        [Fact]
        public void ExistingRemoteFile_OverwriteLeavesExactlyTheNewContent_AndResumeAppends()
        {
            // The remote a.txt holds hello and the new one holds only hi, so Overwrite must also
            // cut the remote file down to exactly two bytes.
            File.WriteAllText(Local("a.txt"), "hi");
            Answer("Overwrite");
            Ui(() => MainPage.UploadFile(Local("a.txt")));
            WaitForTask("a.txt", TaskState.Succeed);
            Assert.Equal("hi", File.ReadAllText(RemoteFile("a.txt")));

            // The local file is 150000 bytes against a remote 100000. Resume sends only the bytes
            // from 100000 onward, so the remote keeps its x prefix and gains 50000 y, while the
            // task size is the full 150000.
            File.WriteAllText(Local("big.bin"), new string('L', 100000) + new string('y', 50000));
            Answer("Resume");
            Ui(() => MainPage.UploadFile(Local("big.bin")));
            WaitForTask("big.bin", TaskState.Succeed);
            Assert.Equal(new string('x', 100000) + new string('y', 50000), File.ReadAllText(RemoteFile("big.bin")));
            Assert.Equal(150000, Tasks.Last().Size);

            Answer("Rename");
            Ui(() => MainPage.UploadFile(Local("a.txt")));
            EnterName("a-copy.txt");
            WaitForTask("a.txt", TaskState.Succeed);
            // The renamed upload is checked only by the new remote file appearing.
            WaitFor(() => File.Exists(RemoteFile("a-copy.txt")));

            // A folder over shorter files: every file of it ends with exactly its new bytes.
            File.WriteAllText(RemoteFile("sub/two.txt"), "2");
            SftpServer.Share(Work);
            Directory.CreateDirectory(Local("sub"));
            File.WriteAllText(Local("sub/inner.txt"), "new inner");
            File.WriteAllText(Local("sub/two.txt"), "new two");
            Answer("Overwrite");
            Ui(() => MainPage.UploadDir(Local("sub")));
            WaitForTask("sub", TaskState.Succeed);
            Assert.Equal(("new inner", "new two"), (File.ReadAllText(RemoteFile("sub/inner.txt")), File.ReadAllText(RemoteFile("sub/two.txt"))));
        }

        [Fact]
        public void PreviewTapAndDownloadAndOpen_LandInTheDownloadFolderAndShare()
        {
            // With the default tap action, a file row is fetched into the Download folder and
            // shared, with no loading popup left open and no transfer task made.
            Select(MainPage, "ItemsListView", i => i.Name == "a.txt");
            WaitFor(() => Logged("share file", Local("a.txt")));
            Assert.Null(Popup<LoadingPage>());
            Assert.Empty(Tasks);

            // The destination is a subfolder, so the shared path shows that the chosen folder was
            // used.
            Directory.CreateDirectory(Local("open"));
            Answer("Download and Open");
            TapRowAction(MainPage, "ItemsListView", "big.bin");
            WaitFor(() => Popup<SelectDownloadPage>() != null);
            Select(Popup<SelectDownloadPage>(), "ItemsListView", i => i.Name == "open");
            Tap(Popup<SelectDownloadPage>(), "select");
            WaitFor(() => Logged("share file", Local("open/big.bin")));
        }

        [Fact]
        public void CancelOnTheLoadingPopupEndsTheDownloadAsCancel()
        {
            var result = Ui(() =>
            {
                // TaskType.Load shows the loading popup. Back is sent inside the same Ui call,
                // while the download is still pending.
                var download = MainPage.DownloadFile("big.bin", Download, TaskType.Load);
                Assert.NotNull(Popup<LoadingPage>());
                Host.Back();
                return download;
            });
            // Result blocks until the download ends, and its value must be Cancel.
            Assert.Equal(TaskState.Cancel, result.Result);
            Assert.Null(Popup<LoadingPage>());
            // A cancelled file is never shared.
            Assert.False(Logged("share file", Local("big.bin")));
        }

        [Fact]
        public void TransferTab_RetryRunsAFailedTaskAgain_DetailsShowIt_AndDeleteRemovesIt()
        {
            // The folder download runs with Refuse on and is awaited until Failed. Finally turns
            // Refuse off so that the retry below can reach the server.
            Refuse(true);
            try
            {
                Ui(() => MainPage.DownloadDir("sub", Download));
                WaitForTask("sub", TaskState.Failed);
            }
            finally
            {
                Refuse(false);
            }
            // A failed task is not counted as active.
            Assert.Equal("", Ui(() => TransferPage.ViewModel.ActiveCount));

            Answer("Retry Task");
            TapTask("sub");
            WaitForTask("sub", TaskState.Succeed);
            Assert.Equal("inner", File.ReadAllText(Local("sub/inner.txt")));
            // Retry also clears the error left by the failed run.
            Assert.Null(Tasks.Single().Error);

            Answer("Task Details");
            TapTask("sub");
            var details = Popup<TaskDetailPage>();
            // The popup is bound to the task object itself.
            Assert.Same(Tasks.Single(), Ui(() => details.BindingContext));
            Click(Ui(() => Tree(details).OfType<ImageButton>().Single()));
            Assert.Null(Popup<TaskDetailPage>());

            Answer("Delete Task");
            TapTask("sub");
            Assert.Empty(Tasks);
        }

        /// <summary>
        /// Taps the transfer-tab row at the task's index, and the answer set just before picks the
        /// action.
        /// </summary>
        void TapTask(string name) => Ui(() =>
        {
            var list = Tree(TransferPage).OfType<ListView>().Single();
            var task = TransferPage.ViewModel.Items.Single(t => t.Name == name);
            list.NotifyRowTapped(TransferPage.ViewModel.Items.IndexOf(task), null);
        });
    }

    public class FtpTransferTests : TransferJobs
    {
        public FtpTransferTests() : base(Protocol.FTP) { }
    }

    public class SftpTransferTests : TransferJobs
    {
        public SftpTransferTests() : base(Protocol.SFTP) { }
    }

    public class WebTransferTests : TransferJobs
    {
        public WebTransferTests() : base(Protocol.HTTP) { }
    }
}
