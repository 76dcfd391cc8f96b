// Stand-in for the phone platform: the services Xamarin.Forms' core and the app ask of it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PlatformStandIn
{
    class PlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public bool IsInvokeRequired => !Host.OnUiThread;

        public string RuntimePlatform => Host.RuntimePlatform;

        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        public void BeginInvokeOnMainThread(Action action) => Host.Post(action);

        /// <summary>
        /// Nothing ticks here, unlike the real platforms, whose tickers fire on each display frame.
        /// </summary>
        public Ticker CreateTicker() => new NoAnimationTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 20;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 18;
                default: return 14;
            }
        }

        /// <summary>
        /// Always an empty size here, whereas the real platforms measure the element's native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStore(Path.Combine(Host.DataDir, "isolated"));

        /// <summary>
        /// Only recorded here; the real platforms hand the URI to the system to open.
        /// </summary>
        public void OpenUriAction(Uri uri) => Host.Record("open", uri.ToString());

        /// <summary>
        /// Only recorded, so the app keeps running; on Android the activity is finished.
        /// </summary>
        public void QuitApplication() => Host.Record("quit", "application");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Host.Post(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }
    }

    class NoAnimationTicker : Ticker
    {
        public override bool SystemEnabled => false;

        protected override void EnableTimer() { }

        protected override void DisableTimer() { }
    }

    class StandInDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// Empty here, so the system styles that the real providers supply are not defined.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Application.Properties, kept as JSON in the app's data folder.</summary>
    class PropertiesFile : IDeserializer
    {
        static string FilePath => Path.Combine(Host.DataDir, "properties.json");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync() =>
            Task.FromResult<IDictionary<string, object>>(File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath))
                : new Dictionary<string, object>());

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(properties));
            return Task.CompletedTask;
        }
    }

    class IsolatedStore : IIsolatedStorageFile
    {
        readonly string root;

        public IsolatedStore(string root)
        {
            this.root = root;
            Directory.CreateDirectory(root);
        }

        string Full(string path) => Path.Combine(root, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    /// <summary>The device services behind GuiHelper, FileHelper and FilePicker.</summary>
    class DeviceService : FTPRush.IDeviceService
    {
        public void ShowToast(string message) => Host.Record("toast", message);
        public void ShareFile(string path) => Host.Record("share file", path);
        public void ShareText(string text) => Host.Record("share text", text);
        public void OpenVideo(string url) => Host.Record("video", url);
        public void OpenAudio(string url) => Host.Record("audio", url);
        public bool CheckVLCPlayerInstall() => Host.VlcInstalled;
        public void OpenVLCPlayer(string url) => Host.Record("vlc", url);
        public string GetRootFolder() => Host.StorageRoot;
        public string GetDefaultFolder() => Host.DownloadFolder;
        public string GetBaseUrl() => new Uri(Path.Combine(AppContext.BaseDirectory, "Resources", "help.html")).ToString();

        public Task<List<FTPRush.UploadParam>> GetImageAsync()
        {
            var pick = Host.AlbumPick;
            Host.AlbumPick = null;
            return Task.FromResult(pick);
        }

        public Task<string> PickFile(string fileTypes)
        {
            var pick = Host.FilePick;
            Host.FilePick = null;
            return Task.FromResult(pick);
        }
    }
}
