using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FTPRush.ViewModels
{
    // The order matches the protocol picker of ServerDetailsPage and is the stored value.
    public enum Protocol { FTP, FTPSE, FTPSI, SFTP, HTTP, HTTPS }

    public enum TaskType { Load, DownloadFile, DownloadDir, UploadFile, UploadDir }

    // A listed task is Running until SetTransferResult gives it its end state.
    public enum TaskState { Running, Succeed, Failed, Cancel, TryAgain }

    // None is a fresh transfer, where nothing was in the way.
    public enum TaskExist { None, Overwrite, Resume, Rename }

    public enum SortBy { ByName, BySize, ByDate, ByType }

    public enum SortOrder { Ascending, Descending }

    // The order matches the picker of SettingClickActionPage.
    public enum ClickAction { Preview, Download }

    // The values are RootPage's tab indexes.
    public enum MenuType { Login, Main, Local, Tasks, Help }

    /// <summary>
    /// A value type, so SortPage edits its own copy and MainPage can compare it with the old one.
    /// </summary>
    public struct SortType
    {
        public SortBy sortBy;
        public SortOrder sortOder;

        /// <summary>
        /// Folders first, then by the chosen key, in the chosen order.
        /// </summary>
        public List<WingFileInfo> Sort(IEnumerable<WingFileInfo> items)
        {
            var by = sortBy;
            Func<WingFileInfo, WingFileInfo, int> compare = (a, b) =>
            {
                switch (by)
                {
                    case SortBy.BySize: return a.Size.CompareTo(b.Size);
                    case SortBy.ByDate: return ParseDate(a.Date).CompareTo(ParseDate(b.Date));
                    case SortBy.ByType:
                        int c = string.Compare(Path.GetExtension(a.Name), Path.GetExtension(b.Name), StringComparison.OrdinalIgnoreCase);
                        return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                    default: return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                }
            };
            int sign = sortOder == SortOrder.Ascending ? 1 : -1;
            var list = items.ToList();
            list.Sort((a, b) =>
            {
                if (a.Dir != b.Dir)
                    return a.Dir ? -1 : 1;
                int c = compare(a, b);
                return sign * (c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            });
            return list;
        }

        static DateTime ParseDate(string date) => DateTime.TryParse(date, out DateTime d) ? d : DateTime.MinValue;
    }
}
