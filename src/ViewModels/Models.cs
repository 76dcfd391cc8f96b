/*
 * Data objects bound to the views. ServerItem holds one saved server's connection fields with
 * change notification. WingFileInfo is a listing row whose IsSelected and Image notify while its
 * other fields are plain settable values. DirInfo and HomeMenuItem are plain holders.
 */
using Xamarin.Forms;

namespace FTPRush.ViewModels
{
    public class ServerItem : ObservableObject
    {
        string address, port, userName, password;
        Protocol protocol;

        public string Address { get => address; set => SetProperty(ref address, value); }
        /// <summary>
        /// Port is kept as text.
        /// </summary>
        public string Port { get => port; set => SetProperty(ref port, value); }
        public Protocol Protocol { get => protocol; set => SetProperty(ref protocol, value); }
        public string UserName { get => userName; set => SetProperty(ref userName, value); }
        public string Password { get => password; set => SetProperty(ref password, value); }
    }

    public class WingFileInfo : ObservableObject
    {
        bool isSelected;
        ImageSource image;

        public string Name { get; set; }
        /// <summary>
        /// True for folders; SortType puts these first and GetImage gives them the folder icon.
        /// </summary>
        public bool Dir { get; set; }
        public long Size { get; set; }
        public string Date { get; set; }
        public string Description { get; set; }
        public string MD5 { get; set; }
        public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }
        public ImageSource Image { get => image; set => SetProperty(ref image, value); }
    }

    class DirInfo
    {
        public string Name { get; set; }
        public bool IsDir { get; set; }
    }

    public class HomeMenuItem
    {
        public string Title { get; set; }
        public MenuType MenuType { get; set; }
        public string Icon { get; set; }
    }
}
