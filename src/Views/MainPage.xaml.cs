/*
 * Drives the remote file browser page: it logs in through MainViewModel, lists remote folders, and
 * turns taps, toolbar buttons and per-row action buttons into navigation, preview, delete, rename
 * and transfer requests. Each download or upload builds a TransferItem from the connected client's
 * host, port, protocol and credentials plus the joined remote and local paths. It asks the user
 * what to do when the target already exists, then hands the item to the TransferManager singleton
 * and records the final TaskState on it. Batch actions start several transfers without awaiting
 * them, so the prompts for existing targets are serialized through one shared semaphore.
 */
using FTPRush.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static FTPRush.WingHelper;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Shared with the XAML bindings: the constructor also assigns this instance as
        /// BindingContext, so the page and its bindings see the same client, listing and selection
        /// state.
        /// </summary>
        public MainViewModel viewModel;
        /// <summary>
        /// Single-slot semaphore held only while a "already exists" action sheet is open. Transfers
        /// started in a loop run concurrently, so without it several sheets could be requested at
        /// once; with it they appear one after another.
        /// </summary>
        private SemaphoreSlim _lock;
        /// <summary>
        /// Re-entrancy flag for OnButtonClicked: it stays true while that handler awaits dialogs or
        /// pages, so a second toolbar tap in that time is ignored.
        /// </summary>
        private bool _inProcess = false;
        public MainPage()
        {
            // Created before InitializeComponent so the semaphore already exists by the time any
            // handler can run.
            _lock = new SemaphoreSlim(1, 1);
            InitializeComponent();            
            BindingContext = viewModel = new MainViewModel();
        }

        public bool IsLoggedIn()
        {
            return viewModel.IsLoggedIn;
        }

        public async Task Login(ServerItem item)
        {
            // The "Logging in" popup is pushed first and popped on both the success and failure
            // paths, so it never stays on screen after this method returns.
            await Navigation.PushPopupAsync(new MessagePage("Logging in  " + item.Address));
            try
            {
                await viewModel.Login(item);
                // The flags are set only after viewModel.Login returns without throwing; a failed
                // login leaves IsLoggedIn unchanged and reports the exception message as a toast.
                viewModel.IsLoggedIn = true;
                viewModel.IsEnabled = true;
                // Lists the directory the session starts in, so the page shows files right after
                // login.
                await viewModel.ListDir(".");
                await PopupNavigation.Instance.PopAsync();
            }
            catch (Exception ex)
            {
                await PopupNavigation.Instance.PopAsync();
                GuiHelper.ShowToast(ex.Message); 
            }            
        }

        /// <summary>
        /// async void: callers cannot await the reload, and it runs alongside whatever the caller
        /// does next.
        /// </summary>
        public async void Refresh()
        {
            await viewModel.Refresh();
        }

        public async void Refresh(string strFolder)
        {           
            // Reloads only when the given folder is still the one on screen. Uploads capture their
            // target folder at start, so one that ends after the user has moved elsewhere does not
            // reload an unrelated listing.
            if (strFolder == viewModel.Client.CurrentDir)
                await viewModel.Refresh();            
        }

        async void PreviewFileAndroid(string filename)
        {            
            // For SFTP, FTP and both FTPS variants the file is downloaded into the default folder
            // as a Load task, which shares it once finished; every other protocol is opened from a
            // download URL built by the client.
            if (viewModel.Client.Protocol == Protocol.SFTP || viewModel.Client.Protocol == Protocol.FTP || viewModel.Client.Protocol == Protocol.FTPSE || viewModel.Client.Protocol == Protocol.FTPSI)
            {
                DownloadFile(filename, FileHelper.GetDefaultFolder(), ViewModels.TaskType.Load);                
                return;
            }
            // Video and audio go to the platform players through the URL, images open in
            // ImageViewPage using the live client, and any other type falls back to the same Load
            // download.
            if (WingHelper.IsVideoFile(filename))                
                FileHelper.OpenVideo(viewModel.Client.GetDownloadUrlWithUID(filename));            
            else if (WingHelper.IsAudioFile(filename))
                FileHelper.OpenAudio(viewModel.Client.GetDownloadUrlWithUID(filename));            
            else if (WingHelper.IsImageFile(filename))
                await Navigation.PushAsync(new ImageViewPage(viewModel.Client, filename));
            else
                DownloadFile(filename, FileHelper.GetDefaultFolder(), ViewModels.TaskType.Load);

        }

        async void PreviewFileIOS(string filename)
        {                       
            // Same protocol split as on Android: the FTP-family protocols always download first
            // instead of streaming a URL.
            if (viewModel.Client.Protocol == Protocol.SFTP || viewModel.Client.Protocol == Protocol.FTP || viewModel.Client.Protocol == Protocol.FTPSE || viewModel.Client.Protocol == Protocol.FTPSI)
            {
                DownloadFile(filename,FileHelper.GetDefaultFolder(),ViewModels.TaskType.Load);
                return;
            }
            if (WingHelper.IsVideoFile(filename))
            {                
                // Offers a choice of player only when VLC is installed. If the sheet is dismissed,
                // action is null and neither branch runs, so nothing opens.
                if (FileHelper.CheckVLCPlayerInstall())
                {
                    string action = await DisplayActionSheet("Play With", "Cancel", null, "Default Player", "VLC Player");
                    if (action != null && action.Equals("Default Player"))                    
                        await Navigation.PushAsync(new PreviewPage(viewModel.Client.GetDownloadUrlWithUID(filename), filename));                    
                    if (action != null && action.Equals("VLC Player"))                    
                        FileHelper.OpenVLCPlayer(viewModel.Client.GetDownloadUrlWithUID(filename));                    
                }
                else
                    await Navigation.PushAsync(new PreviewPage(viewModel.Client.GetDownloadUrlWithUID(filename), filename));
            }
            else if (WingHelper.IsAudioFile(filename))
            {
                // Audio, documents and images all open in PreviewPage from the download URL; only
                // unknown types fall back to a download.
                await Navigation.PushAsync(new PreviewPage(viewModel.Client.GetDownloadUrlWithUID(filename), filename));
            }
            else if (WingHelper.IsDocFile(filename))
            {
               await Navigation.PushAsync(new PreviewPage(viewModel.Client.GetDownloadUrlWithUID(filename), filename));
            }
            else if (WingHelper.IsImageFile(filename))
                await Navigation.PushAsync(new PreviewPage(viewModel.Client.GetDownloadUrlWithUID(filename), filename));
            else
                DownloadFile(filename, FileHelper.GetDefaultFolder(), ViewModels.TaskType.Load);
        }

        /// <summary>
        /// Returns the final TaskState of the download. Failed covers both a local path outside the
        /// chosen folder and any exception thrown inside the try; Cancel means the user backed out
        /// of a prompt.
        /// </summary>
        public async Task<TaskState> DownloadFile(string strRemote, string strLocalFolder, TaskType taskType)
        {            
            try
            {
                // Paths are joined by plain concatenation with no separator added, so CurrentDir
                // and strLocalFolder need a trailing separator. Example: CurrentDir "/pub/" and
                // "a.txt" give remote "/pub/a.txt"; folder "/storage/dl/" gives local
                // "/storage/dl/a.txt".
                TransferItem transferItem = new TransferItem()
                {
                    Host = viewModel.Client.Host,
                    Port = viewModel.Client.Port,
                    Protocol = viewModel.Client.Protocol,
                    UserName = viewModel.Client.UserName,
                    Password = viewModel.Client.Password,
                    RemoteName = viewModel.Client.CurrentDir + strRemote,
                    TaskRemoteName = viewModel.Client.CurrentDir + strRemote,
                    LocalName = strLocalFolder + strRemote,
                    TaskLocalName = strLocalFolder + strRemote,
                    TaskType = taskType
                };
                // Rejects a remote name that would resolve outside the chosen folder, for example
                // "../x" from "/storage/dl/" resolving to "/storage/x".
                if (!IsInsideFolder(strLocalFolder, transferItem.LocalName))
                    return TaskState.Failed;
                if (File.Exists(transferItem.LocalName))
                {
                    // Only the sheet itself is guarded; the lock is released before the rename
                    // page is shown.
                    await _lock.WaitAsync();
                    string action = await Application.Current.MainPage.DisplayActionSheet("File " + strRemote + " already exists", "Cancel", null, "Overwrite", "Resume", "Rename");
                    _lock.Release();
                    // A dismissed sheet returns null, which is handled the same way as Cancel.
                    if (action == null || action.Equals("Cancel"))
                        return TaskState.Cancel;
                    if (action.Equals("Overwrite"))
                        transferItem.TaskExist = TaskExist.Overwrite;
                    if (action.Equals("Resume"))
                        transferItem.TaskExist = TaskExist.Resume;
                    if (action.Equals("Rename"))
                    {
                        string newName = await RenamePage.GetNewName(Navigation, strRemote);
                        if (newName == null)
                            return TaskState.Cancel;
                        // The new name gets the same containment check as the original, because
                        // the user can type any path fragment.
                        if (!IsInsideFolder(strLocalFolder, strLocalFolder + newName))
                            return TaskState.Failed;
                        transferItem.LocalName = strLocalFolder + newName;
                        transferItem.TaskLocalName = strLocalFolder + newName;
                        transferItem.TaskExist = TaskExist.Rename;
                    }
                }
                // DownloadFile tasks appear in the transfer list, Load tasks show a LoadingPage
                // popup instead, and any other task type gets neither.
                if (transferItem.TaskType == TaskType.DownloadFile)                
                    TransferManager.Instance().TransferViewModel.AddItem(transferItem);                
                else if (transferItem.TaskType == TaskType.Load)
                    await Navigation.PushPopupAsync(new LoadingPage(transferItem));                
                TaskState result;
                // TryAgain repeats the download after the item's own delay, switched to Resume so
                // the next attempt continues the partial file. The loop ends on the first state
                // that is not TryAgain.
                while ((result= await TransferManager.Instance().DownloadFile(transferItem))==TaskState.TryAgain)
                {
                    await transferItem.Delay(); 
                    transferItem.TaskExist = TaskExist.Resume;
                }
                // A successful Load closes the loading popup and hands the saved file to the
                // platform share feature; every other outcome, Load failures included, is recorded
                // on the item.
                if(transferItem.TaskType==TaskType.Load && result==TaskState.Succeed)
                {
                    await PopupNavigation.Instance.PopAsync();
                    FileHelper.ShareFile(transferItem.LocalName);                    
                }
                else
                {
                    transferItem.SetTransferResult(result);
                }
                if (result == TaskState.Succeed)
                {
                    // After a successful download, the local file page is refreshed for the folder
                    // that received the file.
                    LocalFilePage p = (LocalFilePage)App.GetPage(MenuType.Local);
                    p.Refresh(strLocalFolder);
                }
                return result;
            }
            catch(Exception)
            {
                return TaskState.Failed;
            }            
            
        }

        /// <summary>
        /// Directory download with the same path joining, containment check and conflict prompt as
        /// DownloadFile. It makes a single TransferManager call with no TryAgain loop, always adds
        /// the item to the transfer list, and has no try/catch.
        /// </summary>
        public async Task<TaskState> DownloadDir(string strRemote, string strLocalFolder)
        {            
            TransferItem transferItem = new TransferItem()
            {
                Host = viewModel.Client.Host,
                Port = viewModel.Client.Port,
                Protocol = viewModel.Client.Protocol,
                UserName = viewModel.Client.UserName,
                Password = viewModel.Client.Password,
                RemoteName = viewModel.Client.CurrentDir + strRemote,
                TaskRemoteName = viewModel.Client.CurrentDir + strRemote,
                LocalName = strLocalFolder + strRemote,
                TaskLocalName = strLocalFolder + strRemote,
                TaskType = TaskType.DownloadDir
            };
            if (!IsInsideFolder(strLocalFolder, transferItem.LocalName))
                return TaskState.Failed;
            // The directory check uses the original remote name even when the user later picks
            // Rename.
            if (Directory.Exists(strLocalFolder + strRemote))
            {                                
                await _lock.WaitAsync();
                string action = await Application.Current.MainPage.DisplayActionSheet("Directory " + strRemote + " already exists", "Cancel", null, "Overwrite", "Resume", "Rename");
                _lock.Release();
                if (action == null || action.Equals("Cancel"))
                    return TaskState.Cancel;
                // action is already known to be non-null here, because the line above returned on
                // null.
                if (action!=null && action.Equals("Overwrite"))
                    transferItem.TaskExist = TaskExist.Overwrite;
                if (action != null && action.Equals("Resume"))
                    transferItem.TaskExist = TaskExist.Resume;
                if (action != null && action.Equals("Rename"))
                {
                    string newName = await RenamePage.GetNewName(Navigation, strRemote);
                    if (newName == null)
                        return TaskState.Cancel;
                    if (!IsInsideFolder(strLocalFolder, strLocalFolder + newName))
                        return TaskState.Failed;
                    transferItem.LocalName = strLocalFolder + newName;
                    transferItem.TaskLocalName = strLocalFolder + newName;
                    transferItem.TaskExist = TaskExist.Rename;
                }
            }
            // Added to the transfer list before the transfer starts, so the transfer list shows
            // the item while the directory is copied.
            TransferManager.Instance().TransferViewModel.AddItem(transferItem);            
            TaskState result= await TransferManager.Instance().DownloadDir(transferItem);        
            transferItem.SetTransferResult(result);
            if(result==TaskState.Succeed)
            {
                LocalFilePage p = (LocalFilePage)App.GetPage(MenuType.Local);
                p.Refresh(strLocalFolder);
            }
            return result;
        }
        

        /// <summary>
        /// Returns true only when strLocalPath resolves strictly below strLocalFolder. Example:
        /// root "/data/dl" becomes "/data/dl/", so "/data/dl/a.txt" passes, while "/data/dl" itself
        /// fails the length test and "/data/dlx/a" fails the prefix test. Empty arguments resolve
        /// as the current directory, and any path error returns false.
        /// </summary>
        private static bool IsInsideFolder(string strLocalFolder, string strLocalPath)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(strLocalFolder) ? "." : strLocalFolder);
                // Appending the separator stops a sibling such as "/data/dlx" from matching the
                // prefix "/data/dl".
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(string.IsNullOrEmpty(strLocalPath) ? "." : strLocalPath);
                // Ordinal comparison, so the match is case-sensitive on every platform.
                return full.Length > root.Length && full.StartsWith(root, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uploads into the current remote folder under the local file's own name. stream is passed
        /// through as the item's FileStream: the album picks supply one, while plain local paths
        /// leave it null.
        /// </summary>
        public async Task<TaskState> UploadFile(string filepath, Stream stream = null)
        {            
            // Returns Failed without prompting or queuing when no session is logged in.
            if (!viewModel.IsLoggedIn)
                return TaskState.Failed;
            string filename = Path.GetFileName(filepath);            
            // The target folder is captured here, so later navigation does not change where this
            // upload goes or which folder is refreshed afterwards.
            string strRemotePath = viewModel.Client.CurrentDir;
            TransferItem transferItem = new TransferItem()
            {
                Host = viewModel.Client.Host,
                Port = viewModel.Client.Port,
                Protocol = viewModel.Client.Protocol,
                UserName = viewModel.Client.UserName,
                Password = viewModel.Client.Password,
                LocalName = filepath,
                TaskLocalName = filepath,
                RemoteName = strRemotePath + filename,
                TaskRemoteName = strRemotePath + filename,
                TaskType = TaskType.UploadFile,
                FileStream = stream
            };
            // The conflict check is made by the view model against the bare file name, not against
            // the full remote path.
            if (viewModel.IsFileExist(filename))
            {
                await _lock.WaitAsync();
                string action = await Application.Current.MainPage.DisplayActionSheet("File " + filename + " already exists", "Cancel", null, "Overwrite", "Resume", "Rename");
                _lock.Release();
                if (action == null || action.Equals("Cancel"))
                    return TaskState.Cancel;
                if (action.Equals("Overwrite"))
                    transferItem.TaskExist = TaskExist.Overwrite;
                if (action.Equals("Resume"))
                    transferItem.TaskExist = TaskExist.Resume;
                if (action.Equals("Rename"))
                {
                    string newName = await RenamePage.GetNewName(Navigation, filename);
                    if (newName == null)
                        return TaskState.Cancel;
                    // Rename changes only the remote name; the local source path stays as it was.
                    transferItem.RemoteName = strRemotePath + newName;
                    transferItem.TaskRemoteName = strRemotePath + newName;
                    transferItem.TaskExist = TaskExist.Rename;
                }
            }           
            TransferManager.Instance().TransferViewModel.AddItem(transferItem);
            TaskState result;
            // Same retry rule as downloads: each TryAgain waits, switches to Resume and uploads
            // again until another state comes back.
            while ((result = await TransferManager.Instance().UploadFile(transferItem)) == TaskState.TryAgain)
            {
                await transferItem.Delay();
                transferItem.TaskExist = TaskExist.Resume;
            }            
            transferItem.SetTransferResult(result);
            // Refresh(string) reloads only if the user is still in strRemotePath.
            if (result == TaskState.Succeed)
                Refresh(strRemotePath);            
            return result;
        }

        public async Task<TaskState> UploadDir(string strLocal)
        {            
            if (!viewModel.IsLoggedIn)
                return TaskState.Failed;
            // Takes the text after the last "/" as the folder name. Example: "/sdcard/photos" has
            // its last slash at index 7, so Substring(8, 14 - 7 - 1) gives "photos"; with no
            // slash, the index is -1 and the whole string is kept.
            string strPathName = strLocal.Substring(strLocal.LastIndexOf("/") + 1, strLocal.Length - strLocal.LastIndexOf("/") - 1);
            string strRemotePath = viewModel.Client.CurrentDir;
            TransferItem transferItem = new TransferItem()
            {
                Host = viewModel.Client.Host,
                Port = viewModel.Client.Port,
                Protocol = viewModel.Client.Protocol,
                UserName = viewModel.Client.UserName,
                Password = viewModel.Client.Password,                
                RemoteName = strRemotePath + strPathName,
                TaskRemoteName = strRemotePath + strPathName,
                LocalName = strLocal,
                TaskLocalName = strLocal,
                TaskType = TaskType.UploadDir
            };            
            // Conflict check and prompt follow UploadFile, but with directory wording and a single
            // transfer call with no retry loop.
            if (viewModel.IsDirectoryExist(strPathName))
            {
                await _lock.WaitAsync();
                string action = await Application.Current.MainPage.DisplayActionSheet("Directory " + strPathName + " already exists", "Cancel", null, "Overwrite", "Resume", "Rename");
                _lock.Release();
                if (action == null || action.Equals("Cancel"))
                    return TaskState.Cancel;
                if (action.Equals("Overwrite"))
                    transferItem.TaskExist = TaskExist.Overwrite;
                if (action.Equals("Resume"))
                    transferItem.TaskExist = TaskExist.Resume;
                if (action.Equals("Rename"))
                {
                    string newName = await RenamePage.GetNewName(Navigation, strPathName);
                    if (newName == null)
                        return TaskState.Cancel;
                    transferItem.RemoteName = strRemotePath + newName;
                    transferItem.TaskRemoteName = strRemotePath + newName;
                    transferItem.TaskExist = TaskExist.Rename;
                }
            }
            TransferManager.Instance().TransferViewModel.AddItem(transferItem);            
            TaskState result = await TransferManager.Instance().UploadDir(transferItem);            
            transferItem.SetTransferResult(result);
            if (result == TaskState.Succeed)
                Refresh(strRemotePath);            
            return result;
        }

        /// <summary>
        /// Clearing ListView.SelectedItem raises this event again with a null item; the "as" casts
        /// and null checks make that second call do nothing.
        /// </summary>
        private async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {            
            // In selection mode a tap only toggles the row's checkmark; it never opens or
            // downloads anything.
            if (viewModel.Select)
            {                
                WingFileInfo item = args.SelectedItem as WingFileInfo;
                if (item != null)
                {                                        
                    // Clearing SelectedItem lets the same row be tapped again to toggle it back.
                    item.IsSelected = !item.IsSelected;
                    ItemsListView.SelectedItem = null;                    
                }
                return;
            }
            WingFileInfo p = args.SelectedItem as WingFileInfo;
            if (p != null)
            {                
                // Folders are entered; for files, the ClickAction setting decides between
                // previewing and downloading.
                if (p.Dir)
                    viewModel.ChangeDir(p.Name);
                else
                {
                    if (SettingViewModel.Instance().ClickAction == ClickAction.Preview)
                    {
                        // Preview exists only for iOS and Android; on other platforms a file tap
                        // does nothing.
                        switch (Device.RuntimePlatform)
                        {
                            case Device.iOS:
                                PreviewFileIOS(p.Name);
                                break;
                            case Device.Android:
                                PreviewFileAndroid(p.Name);
                                break;
                            default:
                                break;
                        }
                    }                       
                    else
                    {
                        // A null folder means the picker was cancelled and nothing is downloaded.
                        // The download is started without awaiting it.
                        string strLocal=await SelectDownloadPage.GetDownloadDir(Navigation);
                        if(strLocal!=null)                        
                            DownloadFile(p.Name,strLocal,ViewModels.TaskType.DownloadFile);
                    }
                        
                }
                ItemsListView.SelectedItem = null;
            }
        }


        /// <summary>
        /// Dispatches on the tapped ImageButton's StyleId. The tags are checked one after another
        /// rather than as an else chain, and each tag matches at most one block.
        /// </summary>
        private async void OnButtonClicked(object sender, EventArgs args)
        {
            if (_inProcess)
                return;
            // Reset in the finally block, so the early returns after a cancelled dialog also
            // release the guard.
            _inProcess = true;
            try
            {
                ImageButton btn = (ImageButton)sender;
                string strTag = btn.StyleId;
                if (strTag == "up")
                    viewModel.ChangeDir("..");
                if (strTag == "home")
                    viewModel.ChangeDir("/");
                if (strTag == "refresh")
                    Refresh();

                if (strTag == "upload")
                {
                    string upload_action = string.Empty;
                    // Only iOS offers "Others". On other platforms upload_action stays the empty
                    // string, matches no branch, and the upload does nothing.
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            upload_action = await DisplayActionSheet("Upload", "Cancel", null, "Local Files", "From albums","Others");
                            break;
                        case Device.Android:
                            upload_action = await DisplayActionSheet("Upload", "Cancel", null, "Local Files", "From albums");
                            break;
                        default:
                            break;
                    }
                    if (upload_action == null || upload_action == "Cancel")
                        return;
                    if (upload_action == "Local Files")
                    {
                        List<WingFileInfo> listLocation = await SelectUploadPage.GetUploads(Navigation);
                        if (listLocation != null)
                        {
                            // Each pick starts its own upload without awaiting, so several
                            // transfers run at once and any conflict prompts queue on _lock.
                            foreach (WingFileInfo p in listLocation)
                            {
                                if (p.Dir)
                                    UploadDir(p.Name);
                                else
                                    UploadFile(p.Name);
                            }
                        }
                    }
                    if (upload_action == "From albums")
                    {
                        // A null result from the album picker ends the handler without uploading
                        // anything.
                        var images = await FileHelper.GetImageAsync();
                        if (images == null)
                            return;
                        foreach (UploadParam p in images)
                        {
                            UploadFile(p.filepath, p.stream);
                        }
                    }
                    if (upload_action == "Others")
                    {
                        var filepath = await FilePicker.PickFile("");
                        if (filepath == null)
                            return;
                        UploadFile(filepath);
                    }
                }
                if (strTag == "create")
                {
                    string strNewDirectory = await CreateDirecotryPage.GetDirName(Navigation);
                    // An empty or cancelled name ends the handler; the list is refreshed only when
                    // the view model reports the folder as created.
                    if (strNewDirectory == null || strNewDirectory == String.Empty)
                        return;
                    if (await viewModel.CreateDirectory(strNewDirectory))
                        Refresh();
                }
                if (strTag == "sort")
                {
                    SortType st = await SortPage.GetNewSortType(Navigation, viewModel.SortType);
                    // Reloads only when either the sort field or the sort order has actually
                    // changed.
                    if (st.sortBy != viewModel.SortType.sortBy || st.sortOder != viewModel.SortType.sortOder)
                    {
                        viewModel.SortType = st;
                        Refresh();
                    }
                }
                if (strTag == "select")                
                    viewModel.Select = true;
                if (strTag == "cancel")
                    viewModel.Select = false;
                if (strTag == "delete")
                {
                    // The count is taken before confirmation, so the message shows how many items
                    // are selected at that moment.
                    string msg = string.Format("Delete {0} items.", viewModel.GetSelectedItems().Count);
                    bool answer = await DisplayAlert("Confirm", msg, "Yes", "No");
                    if (!answer)
                        return;
                    await Navigation.PushPopupAsync(new MessagePage("Deleting ..."));
                    await viewModel.DeleteSelected();                    
                    await PopupNavigation.Instance.PopAsync();
                    // Selection mode ends only after the delete has finished and the popup has
                    // closed; then the listing is reloaded.
                    viewModel.Select = false;
                    Refresh();
                }

                if(strTag=="select_all")                
                    viewModel.SelectAll();
                
                if(strTag=="download")
                {
                    // With nothing selected, the whole block is skipped and selection mode stays
                    // on.
                    List<WingFileInfo> items = viewModel.GetSelectedItems();
                    if(items.Count>0)
                    {
                        string strLocal = await SelectDownloadPage.GetDownloadDir(Navigation);
                        if (strLocal != null)
                        {                                                        
                            foreach (WingFileInfo p in items)
                            {
                                if (p.Dir)
                                    DownloadDir(p.Name,strLocal );
                                else
                                    DownloadFile(p.Name, strLocal, ViewModels.TaskType.DownloadFile);
                            }
                        }
                        // Selection mode is left even when the folder picker is cancelled.
                        viewModel.Select = false;
                    }
                    
                }
            }
            finally
            {
                _inProcess = false;
            }
        }

        /// <summary>
        /// Declared async but contains no await, so the copy runs synchronously and the returned
        /// task is already complete.
        /// </summary>
        public async Task CopyFileAsync(string sourcePath, string destinationPath)
        {
            WingHelper.CopyFile(sourcePath, destinationPath);
        }

        /// <summary>
        /// Per-row menu. The tapped Image sits two levels below the row view, whose BindingContext
        /// is the row's WingFileInfo.
        /// </summary>
        private async void OnActionButtonClicked(object sender, EventArgs args)
        {
            Image button = (Image)sender;
            WingFileInfo p = ((button).Parent.Parent).BindingContext as WingFileInfo;
            string  action;            
            // Folders get only Download, Delete and Rename. Files add "Download and Open", and
            // only HTTP and HTTPS connections also offer Share.
            if (p.Dir)
                action = await DisplayActionSheet("Action", "Cancel", null, "Download", "Delete", "Rename");
            else if (viewModel.Client.Protocol == Protocol.HTTP || viewModel.Client.Protocol == Protocol.HTTPS)
            {
                action = await DisplayActionSheet("Action", "Cancel", null, "Download", "Download and Open", "Delete", "Rename", "Share");
            }
            else
            {
                action = await DisplayActionSheet("Action", "Cancel", null, "Download", "Download and Open", "Delete", "Rename");
            }
            if (action != null && action.Equals("Download"))
            {
                string strLocal = await SelectDownloadPage.GetDownloadDir(Navigation);
                if (strLocal != null)
                {
                    if (p.Dir)
                        DownloadDir(p.Name, strLocal);
                    else
                        DownloadFile(p.Name, strLocal, ViewModels.TaskType.DownloadFile);
                }
            }
            // "Download and Open" downloads as a Load task into the chosen folder, so on success
            // the file is shared once the download ends.
            if (action != null && action.Equals("Download and Open"))
            {
                string strLocal = await SelectDownloadPage.GetDownloadDir(Navigation);
                if (strLocal != null)
                    DownloadFile(p.Name, strLocal, ViewModels.TaskType.Load);
            }
            if (action != null && action.Equals("Delete"))
            {
                string msg = string.Format("Delete {0}.", p.Name);
                bool answer = await DisplayAlert("Confirm", msg, "Yes", "No");
                // Returns if the user answers No, before the popup is shown.
                if (!answer)
                    return;
                await Navigation.PushPopupAsync(new MessagePage("Deleting ..."));
                await viewModel.Delete(p);
                await PopupNavigation.Instance.PopAsync();               
                Refresh();
            }
            if (action != null && action.Equals("Rename"))
            {
                string newName = await RenamePage.GetNewName(Navigation, p.Name);
                // The listing is not reloaded here; a cancelled rename page returns null and
                // changes nothing.
                if (newName != null)                
                    viewModel.Rename(p.Name, newName);                
            }
           
            if (action != null && action.Equals("Share"))
                await Navigation.PushAsync(new WebLinkPage(viewModel.Client, p.Name));
        }

        /// <summary>
        /// Always returns true, so the platform's default back action never runs on this page. Back
        /// first leaves selection mode, then moves up one folder, and asks to exit only at the root
        /// or when there is no client.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (viewModel.Select)
            {                
                viewModel.Select = false;
                return true;
            }
            if (viewModel.Client == null || viewModel.Client.CurrentDir == "/")
            {
                this.ConfirmExit();
                return true;
            }
            viewModel.ChangeDir("..");
            return true;
        }
    }
}
