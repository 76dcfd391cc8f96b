/*
 * Holds the Remote tab's state around one WingWebClient. Login connects a new client and only then
 * stores it as Client, and every listing, rename, delete or folder change goes through that
 * client. Folder changes and renames relist the current folder (".") on success, while
 * CreateDirectory, Delete and DeleteSelected do not relist. Items is replaced whole on each
 * listing, sorted by SortType.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace FTPRush.ViewModels
{
    /// <summary>
    /// The remote listing of the Remote tab, through the logged-in WingWebClient.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {
        ObservableCollection<WingFileInfo> items = new ObservableCollection<WingFileInfo>();
        bool isLoggedIn, isEnabled, select, isLoadingDir;

        public MainViewModel()
        {
            RefreshCommand = new Command(async () => await Refresh());
        }

        public WingWebClient Client { get; private set; }
        public SortType SortType { get; set; }
        public ICommand RefreshCommand { get; }

        public ObservableCollection<WingFileInfo> Items { get => items; set => SetProperty(ref items, value); }
        public bool IsLoggedIn { get => isLoggedIn; set => SetProperty(ref isLoggedIn, value); }
        public bool IsEnabled { get => isEnabled; set => SetProperty(ref isEnabled, value); }
        /// <summary>
        /// Leaving select mode clears the ticks, so the next selection starts empty.
        /// </summary>
        public bool Select { get => select; set { SetProperty(ref select, value); if (!value) foreach (var item in Items) item.IsSelected = false; } }
        public bool IsLoadingDir { get => isLoadingDir; set => SetProperty(ref isLoadingDir, value); }

        /// <summary>
        /// Throws with the server's message when the login fails.
        /// </summary>
        public async Task Login(ServerItem item)
        {
            // The client is stored only after Login returns, so a failed login leaves the previous
            // Client and Title in place.
            var client = new WingWebClient();
            await client.Login(item);
            Client = client;
            Title = item.Address;
        }

        public async Task ListDir(string dir)
        {
            // IsLoadingDir is reset in finally, so a failed listing still ends the loading state.
            IsLoadingDir = true;
            try
            {
                Items = new ObservableCollection<WingFileInfo>(SortType.Sort(await Client.ListDir(dir)));
            }
            finally
            {
                IsLoadingDir = false;
            }
        }

        public Task Refresh() => ListDir(".");

        public async Task ChangeDir(string dir)
        {
            // ChangeDir reports success as a bool; on false the old listing stays.
            if (await Client.ChangeDir(dir))
                await Refresh();
        }

        public Task<bool> CreateDirectory(string name) => Client.CreateDirectory(name);

        public async Task Rename(string oldName, string newName)
        {
            if (await Client.RenameFile(oldName, newName))
                await Refresh();
        }

        /// <summary>
        /// Picks the folder or file delete by the item's Dir flag and passes the item's Name as
        /// listed.
        /// </summary>
        public Task<bool> Delete(WingFileInfo item) => item.Dir ? Client.DeleteDir(item.Name) : Client.DeleteFile(item.Name);

        public async Task DeleteSelected()
        {
            // Deletes one item at a time, awaiting each; the results are ignored and Items is not
            // relisted.
            foreach (var item in GetSelectedItems())
                await Delete(item);
        }

        public List<WingFileInfo> GetSelectedItems() => Items.Where(item => item.IsSelected).ToList();

        public void SelectAll()
        {
            foreach (var item in Items)
                item.IsSelected = true;
        }

        /// <summary>
        /// These check only the current listing, by exact name and kind, so a file and a folder
        /// with the same name are counted separately.
        /// </summary>
        public bool IsFileExist(string name) => Items.Any(item => !item.Dir && item.Name == name);

        public bool IsDirectoryExist(string name) => Items.Any(item => item.Dir && item.Name == name);
    }
}
