/*
 * Browses the local file system for the Local tab. The constructor starts at the device's download
 * folder, ChangeDir moves CurrentDir and relists, and ListDir rebuilds Items from
 * WingHelper.ListDir, sorted by SortType with descriptions and icons filled in. Selection ticks
 * live on the items themselves, so GetSelectedItems and DeleteSelected act on the rows ticked in
 * the current folder.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using static FTPRush.WingHelper;

namespace FTPRush.ViewModels
{
    /// <summary>
    /// A local folder's listing. Every folder ends with a separator, since the pages join names with +.
    /// </summary>
    public class LocalFileViewModel : BaseViewModel
    {
        ObservableCollection<WingFileInfo> items = new ObservableCollection<WingFileInfo>();
        bool select;

        public LocalFileViewModel()
        {
            // Both folders come back from FileHelper with a trailing separator, which ChangeDir's
            // comparison with Rootdir relies on.
            Rootdir = FileHelper.GetRootFolder();
            Defaultdir = FileHelper.GetDefaultFolder();
            CurrentDir = Defaultdir;
        }

        public string Rootdir { get; }
        public string Defaultdir { get; }
        public string CurrentDir { get; private set; }
        public SortType SortType { get; set; }

        public ObservableCollection<WingFileInfo> Items { get => items; set => SetProperty(ref items, value); }

        /// <summary>
        /// Leaving select mode clears the ticks, so the next selection starts empty.
        /// </summary>
        public bool Select { get => select; set { SetProperty(ref select, value); if (!value) foreach (var item in Items) item.IsSelected = false; } }

        public void ListDir()
        {
            Title = CurrentDir;
            var list = WingHelper.ListDir(CurrentDir, false);
            foreach (var info in list)
            {
                // Folders show only their date; files put the formatted size before it.
                info.Description = info.Dir ? info.Date : DoubleExtensions.FormatBytes(info.Size) + "  " + info.Date;
                info.Image = WingHelper.GetImage(info);
            }
            // A new collection is assigned rather than refilled, so the setter's PropertyChanged
            // rebinds the list.
            Items = new ObservableCollection<WingFileInfo>(SortType.Sort(list));
        }

        /// <summary>
        /// A name in the current folder, ".." for the parent (not above Rootdir), or a whole folder path.
        /// </summary>
        public void ChangeDir(string name)
        {
            if (name == "..")
            {
                if (CurrentDir == Rootdir)
                    return;
                // The separator is trimmed first so GetDirectoryName returns the parent: /a/b/
                // becomes /a/b, whose parent /a gets its separator back as /a/.
                CurrentDir = WithSeparator(Path.GetDirectoryName(CurrentDir.TrimEnd(Path.DirectorySeparatorChar)));
            }
            else
                CurrentDir = WithSeparator(Path.Combine(CurrentDir, name));
            ListDir();
        }

        public void Refresh() => ListDir();

        public void SelectAll()
        {
            foreach (var item in Items)
                item.IsSelected = true;
        }

        public List<WingFileInfo> GetSelectedItems() => Items.Where(item => item.IsSelected).ToList();

        public void DeleteSelected()
        {
            foreach (var item in GetSelectedItems())
            {
                // CurrentDir ends with a separator, so concatenation forms the full path; a
                // failure shows as a toast and the loop goes on.
                if (item.Dir)
                    DeleteDirectory(CurrentDir + item.Name);
                else
                    DeleteFile(CurrentDir + item.Name);
            }
        }
    }
}
