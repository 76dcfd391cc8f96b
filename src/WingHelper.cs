/*
 * Static helpers for the app. The nested classes forward to the platform's IDeviceService,
 * resolved from DependencyService on each call, and give folder paths a trailing separator. The
 * rest classify file names by extension for icons, list local folders into WingFileInfo rows, and
 * wrap local file operations so that an exception becomes a toast instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FTPRush.ViewModels;
using Xamarin.Forms;

namespace FTPRush
{
    public static class WingHelper
    {
        /// <summary>
        /// Resolved anew on every access, so a platform must have registered its service before any
        /// helper is called.
        /// </summary>
        static IDeviceService DeviceService => DependencyService.Get<IDeviceService>();

        public static class GuiHelper
        {
            /// <summary>
            /// Marshals to the main thread, so it may be called from any thread.
            /// </summary>
            public static void ShowToast(string message) =>
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => DeviceService.ShowToast(message));

            public static void Quit() => Application.Current.Quit();
        }

        public static class FileHelper
        {
            /// <summary>
            /// Both folders get a trailing separator, so callers can append a name with plain
            /// string concatenation.
            /// </summary>
            public static string GetDefaultFolder() => WithSeparator(DeviceService.GetDefaultFolder());
            public static void OpenVideo(string url) => DeviceService.OpenVideo(url);
            public static void OpenAudio(string url) => DeviceService.OpenAudio(url);
            public static bool CheckVLCPlayerInstall() => DeviceService.CheckVLCPlayerInstall();
            public static void OpenVLCPlayer(string url) => DeviceService.OpenVLCPlayer(url);
            public static void ShareFile(string path) => DeviceService.ShareFile(path);
            public static void ShareText(string text) => DeviceService.ShareText(text);
            public static string GetBaseUrl() => DeviceService.GetBaseUrl();
            public static Task<List<UploadParam>> GetImageAsync() => DeviceService.GetImageAsync();
            public static string GetRootFolder() => WithSeparator(DeviceService.GetRootFolder());
        }

        public static class FilePicker
        {
            public static Task<string> PickFile(string fileTypes) => DeviceService.PickFile(fileTypes);
        }

        static readonly string[] VideoTypes = { ".mp4", ".m4v", ".mov", ".avi", ".mkv", ".wmv", ".flv", ".3gp", ".webm", ".mpg", ".mpeg", ".ts", ".rmvb" };
        static readonly string[] AudioTypes = { ".mp3", ".wav", ".aac", ".m4a", ".flac", ".ogg", ".wma", ".amr" };
        static readonly string[] DocTypes = { ".pdf", ".txt", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".rtf", ".csv", ".htm", ".html", ".pages", ".numbers", ".key" };
        static readonly string[] ImageTypes = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".tif", ".tiff" };

        /// <summary>
        /// The match ignores case: photo.JPG matches .jpg. A null name, or a name with no
        /// extension, matches nothing.
        /// </summary>
        static bool HasType(string fileName, string[] types) =>
            types.Contains(Path.GetExtension(fileName ?? "").ToLowerInvariant());

        public static bool IsVideoFile(string fileName) => HasType(fileName, VideoTypes);
        public static bool IsAudioFile(string fileName) => HasType(fileName, AudioTypes);
        public static bool IsDocFile(string fileName) => HasType(fileName, DocTypes);
        public static bool IsImageFile(string fileName) => HasType(fileName, ImageTypes);

        /// <summary>
        /// The icon of a listing row.
        /// </summary>
        public static string GetImage(WingFileInfo info)
        {
            // No extension appears in two lists, so the order of checks matters only in putting
            // folders first.
            if (info.Dir) return "folder.png";
            if (IsVideoFile(info.Name)) return "video.png";
            if (IsAudioFile(info.Name)) return "audio.png";
            if (IsImageFile(info.Name)) return "image.png";
            if (IsDocFile(info.Name)) return "doc.png";
            return "file.png";
        }

        /// <summary>
        /// Appends the platform separator once: /data becomes /data/, and /data/ stays as it is.
        /// </summary>
        public static string WithSeparator(string path) =>
            path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;

        /// <summary>
        /// True when the folder exists afterwards, also when it existed before.
        /// </summary>
        public static bool MkDir(string path)
        {
            try
            {
                // Creates any missing parents too; an exception is swallowed, and the result comes
                // from a fresh existence check.
                Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
            }
            return Directory.Exists(path);
        }

        /// <summary>
        /// The entries of a local folder by bare name; "." and ".." come first when withDotEntries is set.
        /// </summary>
        public static List<WingFileInfo> ListDir(string path, bool withDotEntries)
        {
            var list = new List<WingFileInfo>();
            // The dot entries are made-up rows with no size or date.
            if (withDotEntries)
            {
                list.Add(new WingFileInfo { Name = ".", Dir = true });
                list.Add(new WingFileInfo { Name = "..", Dir = true });
            }
            // Any entry that is not a FileInfo counts as a folder and gets size 0. Date is the
            // local last-write time in the current culture's format, which SortType parses back
            // when sorting by date.
            foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                var file = entry as FileInfo;
                list.Add(new WingFileInfo
                {
                    Name = entry.Name,
                    Dir = file == null,
                    Size = file?.Length ?? 0,
                    Date = entry.LastWriteTime.ToString(),
                });
            }
            return list;
        }

        /// <summary>
        /// Runs a local file operation and turns any exception into a toast, so callers get no
        /// error back and carry on.
        /// </summary>
        static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                GuiHelper.ShowToast(ex.Message);
            }
        }

        /// <summary>
        /// Overwrites an existing target file.
        /// </summary>
        public static void CopyFile(string from, string to) => Try(() => File.Copy(from, to, true));

        public static void CopyFile(Stream from, string to) => Try(() =>
        {
            // Copies from the stream's current position; the target is created or truncated, and
            // the source stream is left open.
            using (var file = File.Create(to))
                from.CopyTo(file);
        });

        public static void DeleteFile(string path) => Try(() => File.Delete(path));

        public static void DeleteDirectory(string path) => Try(() => Directory.Delete(path, true));

        /// <summary>
        /// When source and target are the same, nothing happens rather than an error.
        /// </summary>
        public static void RenameFile(string from, string to) => Try(() => { if (from != to) File.Move(from, to); });

        public static void RenameDirectory(string from, string to) => Try(() => { if (from != to) Directory.Move(from, to); });
    }
}
