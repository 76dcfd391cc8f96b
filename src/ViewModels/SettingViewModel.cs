/*
 * Keeps one shared settings object. Init must run after Application.Current exists and before
 * Instance is used. It loads TimeOut and ClickAction from Application.Properties and keeps the
 * defaults (30 seconds, Preview) for any missing key. Save writes both values back and persists
 * them.
 */
using System;
using Xamarin.Forms;

namespace FTPRush.ViewModels
{
    /// <summary>
    /// The app's settings, kept in Application.Properties.
    /// </summary>
    public class SettingViewModel : BaseViewModel
    {
        static SettingViewModel instance;
        int timeOut = 30;
        ClickAction clickAction;

        public static void Init()
        {
            instance = new SettingViewModel();
            var properties = Application.Current.Properties;
            // Convert.ToInt32 accepts whatever numeric type the stored value comes back as.
            if (properties.TryGetValue("TimeOut", out object timeOut))
                instance.TimeOut = Convert.ToInt32(timeOut);
            if (properties.TryGetValue("ClickAction", out object clickAction))
                instance.ClickAction = (ClickAction)Convert.ToInt32(clickAction);
        }

        public static SettingViewModel Instance() => instance;

        /// <summary>
        /// Because the method is async void, callers return before the write has finished.
        /// </summary>
        public static async void Save()
        {
            Application.Current.Properties["TimeOut"] = instance.TimeOut;
            Application.Current.Properties["ClickAction"] = (int)instance.ClickAction;
            await Application.Current.SavePropertiesAsync();
        }

        /// <summary>
        /// Gives major.minor.build of the app's assembly version, for example 1.2.3.
        /// </summary>
        public string Version => typeof(SettingViewModel).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// Seconds; how long a connect waits: the Remote tab's login and the transfers' own connections.
        /// </summary>
        public int TimeOut { get => timeOut; set => SetProperty(ref timeOut, value); }

        public ClickAction ClickAction { get => clickAction; set => SetProperty(ref clickAction, value); }
    }
}
