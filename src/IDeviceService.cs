using System.Collections.Generic;
using System.Threading.Tasks;

namespace FTPRush
{
    /// <summary>
    /// What the app needs of the device, resolved with DependencyService; each platform registers one.
    /// </summary>
    public interface IDeviceService
    {
        void ShowToast(string message);
        void ShareFile(string path);
        void ShareText(string text);
        void OpenVideo(string url);
        void OpenAudio(string url);
        bool CheckVLCPlayerInstall();
        void OpenVLCPlayer(string url);
        /// <summary>The album picker; null when cancelled.</summary>
        Task<List<UploadParam>> GetImageAsync();
        /// <summary>The file picker; null when cancelled.</summary>
        Task<string> PickFile(string fileTypes);
        /// <summary>The top of the storage the Local tab may browse.</summary>
        string GetRootFolder();
        /// <summary>The download folder, where the Local tab starts.</summary>
        string GetDefaultFolder();
        /// <summary>The URL of the bundled help page.</summary>
        string GetBaseUrl();
    }
}
