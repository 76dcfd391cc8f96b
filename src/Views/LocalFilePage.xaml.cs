/*
 * Code-behind for a page that browses a local folder through LocalFileViewModel, which holds the
 * current directory, the selection mode and the sort type. Tapping a row toggles its selection,
 * opens a folder or previews a file. Each row's action icon offers upload, delete, rename or
 * open-with, and toolbar buttons, told apart by StyleId, handle navigation, import, sorting and
 * bulk delete or upload. Uploads go through the main page from App.GetPage and only run when it
 * reports a login. Paths are built by appending the item name straight onto CurrentDir, and after
 * any change on disk the page calls Refresh to reload the listing.
 */
using FTPRush.ViewModels;
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocalFilePage : ContentPage
    {
        /// <summary>
        /// Shared by every handler and also used as the BindingContext, so list bindings and code
        /// act on the same instance.
        /// </summary>
        LocalFileViewModel viewModel;
        /// <summary>
        /// Set for the whole of OnButtonClicked, so a second tap while a dialog is awaited is
        /// ignored; the finally block clears it even on early returns.
        /// </summary>
        private bool _inProcess; // Variable For Event Handeling 

        public LocalFilePage()
        {
            InitializeComponent();
            BindingContext = viewModel = new LocalFileViewModel();
            // Loads the first listing before the page appears.
            viewModel.ListDir();
        }

        async void OnActionButtonClicked(object sender, EventArgs args)
        {
            Image img = sender as Image;

            // The icon sits two levels below the row element whose BindingContext is the row's
            // WingFileInfo, so this depends on that layout.
            var item = ((BindableObject)img.Parent.Parent).BindingContext as WingFileInfo;

            string action = "";
            // Folders get no "Open with" choice. A dismissed sheet yields "Cancel" or null, and
            // neither matches any branch below.
            if (item.Dir) action =
                await DisplayActionSheet("Action", "Cancel", null, "Upload", "Delete", "Rename");
            else
                action =
                await DisplayActionSheet("Action", "Cancel", null, "Upload", "Open with", "Delete", "Rename");

            if (action != null && action.Equals("Upload"))
            {
                // The main page holds the remote session, and uploads are handed to it.
                var mainPage = (MainPage)App.GetPage(MenuType.Main);
                if (mainPage.IsLoggedIn())
                {

                    var message = String.Format("Upload {0} to {1}?", item.Name, mainPage.viewModel.Title);
                    if (!(await DisplayAlert("Confirm", message, "Yes", "No")))
                        return;

                    // Folders go through UploadDir, files through UploadFile with a null second
                    // argument.
                    if (item.Dir)
                        mainPage.UploadDir(viewModel.CurrentDir + item.Name);
                    else
                        mainPage.UploadFile(viewModel.CurrentDir + item.Name, null);
                }
                else
                {
                    WingHelper.GuiHelper.ShowToast("Please Log in first!");
                }
            }

            if (action != null && action.Equals("Delete"))
            {
                var message = String.Format("Delete {0}", item.Name);
                if (!(await DisplayAlert("Confirm", message, "Yes", "No")))
                    return;

                if (item.Dir)
                    WingHelper.DeleteDirectory(viewModel.CurrentDir + item.Name);
                else
                    WingHelper.DeleteFile(viewModel.CurrentDir + item.Name);
                Refresh();
            }
            if (action != null && action.Equals("Rename"))
            {
                // A null result means the rename dialog was cancelled.
                var new_name = await RenamePage.GetNewName(Navigation, item.Name);

                if (new_name == null)
                    return;

                if (item.Dir)
                    WingHelper.RenameDirectory(viewModel.CurrentDir + item.Name, viewModel.CurrentDir + new_name);
                else
                    WingHelper.RenameFile(viewModel.CurrentDir + item.Name, viewModel.CurrentDir + new_name);
                Refresh();
            }
            if (action != null && action.Equals("Open with"))
            {
                this.Focus();
                WingHelper.FileHelper.ShareFile(viewModel.CurrentDir + item.Name);
            }
        }

        /// <summary>
        /// Refreshing here shows disk changes made while another page was on screen.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            Refresh();
        }

        private async void PreviewFileAndroid(string filename)
        {
            WingHelper.FileHelper.ShareFile(viewModel.CurrentDir + filename);
        }

        /// <summary>
        /// Media, documents and images open in an in-app preview page; any other file type is
        /// offered to other apps through ShareFile.
        /// </summary>
        private async void PreviewFileIOS(string filename)
        {
            var localFilePath = viewModel.CurrentDir + filename;
            if (WingHelper.IsVideoFile(filename) || WingHelper.IsAudioFile(filename)
                || WingHelper.IsDocFile(filename) || WingHelper.IsImageFile(filename))
            {
                await Navigation.PushAsync(new PreviewLocalPage(localFilePath, filename));
            }
            else
                WingHelper.FileHelper.ShareFile(viewModel.CurrentDir + filename);
        }

        void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // In select mode a tap toggles the item's IsSelected flag rather than opening it.
            if (viewModel.Select)
            {
                var o = (args.SelectedItem as WingFileInfo);
                if (o != null)
                {
                    o.IsSelected = !o.IsSelected;
                    // Clearing the selection lets the same row be tapped again; the resulting
                    // event carries a null item, which the null check skips.
                    ItemsListView.SelectedItem = null;
                }
            }
            else
            {
                var item = args.SelectedItem as WingFileInfo;

                if (item != null)
                {
                    if (item.Dir)
                        viewModel.ChangeDir(item.Name);
                    else
                    {
                        // On platforms other than iOS and Android, tapping a file does nothing.
                        switch (Device.RuntimePlatform)
                        {
                            case Device.iOS:
                               PreviewFileIOS(item.Name);
                                break;

                            case Device.Android:
                                PreviewFileAndroid(item.Name);
                                break;
                        }

                    }
                    ItemsListView.SelectedItem = null;
                }
            }
        }

        /// <summary>
        /// Each button is told apart by its StyleId, and the checks below are independent ifs of
        /// which at most one matches.
        /// </summary>
        public async void OnButtonClicked(object sender, EventArgs args)
        {
            if (_inProcess)
            {
                return;
            }
            _inProcess = true;
            try
            {
                ImageButton button = sender as ImageButton;

                var action = button.StyleId;
                if (action == "up")
                    viewModel.ChangeDir("..");
                if (action == "home")
                    viewModel.ChangeDir(viewModel.Defaultdir);
                if (action == "refresh")
                    Refresh();
                if (action == "add")
                {
                    string action_sub = string.Empty;
                    // Android has no "Others" choice; on any other platform action_sub stays empty
                    // and no branch runs.
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            action_sub = await DisplayActionSheet("Add", "Cancel", null, "Create Folder", "From albums", "Others");
                            break;

                        case Device.Android:
                            action_sub = await DisplayActionSheet("Add", "Cancel", null, "Create Folder", "From albums");
                            break;

                    }

                    if (action_sub == "Create Folder")
                    {
                        var newname = await CreateDirecotryPage.GetDirName(Navigation);

                        // A null or empty name means the folder dialog was cancelled.
                        if (String.IsNullOrEmpty(newname))
                            return;

                        WingHelper.MkDir(viewModel.CurrentDir + newname);
                        Refresh();
                    }

                    if (action_sub == "From albums")
                    {
                        // Each picked item may carry an open stream or only a path; the stream is
                        // used when present. The target name comes from the file path, so two
                        // picks with the same name go to the same target file.
                        var myfiles = await WingHelper.FileHelper.GetImageAsync();

                        if (myfiles == null)
                            return;

                        foreach (var localfile in myfiles)
                        {
                            var file = Path.GetFileName(localfile.filepath);

                            if (localfile.stream != null) {
                                WingHelper.CopyFile(localfile.stream, viewModel.CurrentDir + file);
                            } else
                                WingHelper.CopyFile(localfile.filepath, viewModel.CurrentDir + file);
                        }
                        Refresh();
                    }
                    if (action_sub == "Others")
                    {
                        // Only reachable on iOS, the one platform that offers "Others".
                        var localfile = await WingHelper.FilePicker.PickFile("");
                        if (localfile == null)
                            return;

                        var newname = Path.GetFileName(localfile);

                        WingHelper.CopyFile(localfile, viewModel.CurrentDir + newname);
                        Refresh();
                    }
                }
                if (action == "select")
                    viewModel.Select = true;

                if (action == "sort")
                {
                    // The sort page returns the chosen sort type, and Refresh re-lists with it.
                    viewModel.SortType = await SortPage.GetNewSortType(Navigation, viewModel.SortType);

                    Refresh();
                }
                if (action == "cancel")
                    viewModel.Select = false;
                if (action == "delete")
                {
                    // The count in the prompt comes from GetSelectedItems at the time of asking.
                    var message = String.Format("Delete {0} items", viewModel.GetSelectedItems().Count);
                    if (!(await DisplayAlert("Confirm", message, "Yes", "No")))
                        return;

                    viewModel.DeleteSelected();
                    viewModel.Select = false;
                    Refresh();
                }
                if (action == "upload")
                {
                    var items = viewModel.GetSelectedItems();

                    var mainPage = (MainPage)App.GetPage(MenuType.Main);
                    // Without a login nothing is uploaded, but select mode is still left and the
                    // list refreshed below. Declining the prompt returns before that, so selection
                    // stays active.
                    if (mainPage.IsLoggedIn())
                    {

                        var message = String.Format("Upload {0} items to {1}", items.Count, mainPage.viewModel.Title);
                        if (!(await DisplayAlert("Confirm", message, "Yes", "No")))
                            return;

                        foreach (var item in items)
                        {
                            if (item.Dir)
                                mainPage.UploadDir(viewModel.CurrentDir + item.Name);
                            else
                                mainPage.UploadFile(viewModel.CurrentDir + item.Name, null);
                        }
                    }
                    else
                    {
                        WingHelper.GuiHelper.ShowToast("Please Log in first!");
                    }

                    viewModel.Select = false;
                    Refresh();
                }

                if (action == "select_all")
                    viewModel.SelectAll();
            }
            finally
            {
                _inProcess = false;
            }
        }

        /// <summary>
        /// Back leaves select mode first. At the root folder it asks to exit, and anywhere else it
        /// goes up one level. It always returns true, so the platform never handles back on this
        /// page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (viewModel.Select)
            {
                viewModel.Select = false;
                return true;
            }
            else if (viewModel.CurrentDir == viewModel.Rootdir)
            {
                this.ConfirmExit();
                return true;
            }
            else
            {
                viewModel.ChangeDir("..");
                return true;
            }
        }

        public void Refresh()
        {
            viewModel.Refresh();
        }

        /// <summary>
        /// Reloads only when the given folder equals CurrentDir as an exact string, so "/a/b" would
        /// not match a current dir of "/a/b/".
        /// </summary>
        public void Refresh(string strFolder)
        {
            if (strFolder == viewModel.CurrentDir)
                viewModel.Refresh();
        }
    }
}
