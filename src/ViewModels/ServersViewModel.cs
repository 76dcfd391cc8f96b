/*
 * Holds the saved server list and the one server being edited; replacing either property notifies,
 * so bound views follow the new object.
 */
using System.Collections.ObjectModel;

namespace FTPRush.ViewModels
{
    public class ServersViewModel : BaseViewModel
    {
        ObservableCollection<ServerItem> items = new ObservableCollection<ServerItem>();

        // Replaced by App.LoadServerItems after ServersPage has bound to it.
        public ObservableCollection<ServerItem> Items { get => items; set => SetProperty(ref items, value); }

        public void AddItem(ServerItem item) => Items.Add(item);

        /// <summary>
        /// Returns false when the item is not in the list; removal is by reference, since
        /// ServerItem does not override Equals.
        /// </summary>
        public bool DeleteItem(ServerItem item) => Items.Remove(item);
    }

    public class ServerDetailViewModel : BaseViewModel
    {
        ServerItem serverItem = new ServerItem();

        public ServerItem ServerItem { get => serverItem; set => SetProperty(ref serverItem, value); }
    }
}
