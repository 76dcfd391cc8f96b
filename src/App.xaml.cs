/*
 * Application root that initialises settings and transfer state, builds one RootPage, and wraps it
 * in a NavigationPage with the bar hidden. Static helpers then navigate to or fetch pages through
 * that RootPage by MenuType. The server list is kept as a JSON string under the "Servers" key of
 * Application.Properties.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FTPRush.Views;
using Newtonsoft.Json;
using FTPRush.ViewModels;
using System.Threading.Tasks;
using System.Collections.ObjectModel;


namespace FTPRush
{
    public partial class App : Application
    {
        public static double ScreenWidth;
        public static double ScreenHeight;
        public static RootPage m_rootPage;

        /// <summary>
        /// m_rootPage is only assigned in the App constructor, so these helpers fail with a null
        /// reference until App exists; the MenuType value is passed on as its integer.
        /// </summary>
        public static async Task SetActivePage(MenuType id)
        {
            await m_rootPage.NavigateAsync((int)id);
        }
        public static Page GetPage(MenuType id)
        {
            return m_rootPage.GetPage((int)id);
        }
        public App()
        {

            SettingViewModel.Init();
            TransferManager.Init();
            InitializeComponent();
            m_rootPage = new RootPage();
            // The wrapping NavigationPage keeps its navigation stack but draws no bar above
            // RootPage.
            NavigationPage.SetHasNavigationBar(m_rootPage, false);

            MainPage = new NavigationPage(m_rootPage);
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
        public void LoadServerItems(ServersViewModel serversViewModel)
        {
            if(Properties.ContainsKey("Servers"))
            {
                // Bad JSON or a non-string stored value throws here and is ignored, leaving Items
                // unchanged.
                try
                {
                    serversViewModel.Items = JsonConvert.DeserializeObject<ObservableCollection<ServerItem>>(Properties["Servers"] as string);
                }
                catch
                {
                }

                
            }
            else
            {
                // With no saved key, one sample FTP entry is added; it is stored only once
                // SaveServerItems runs.
                ServerItem item = new ServerItem{
                    Address = "demo.example",
                    Port = "21",
                    Protocol = Protocol.FTP,
                    UserName = "demo-user",
                    Password = "YOUR_PASSWORD",
                };
                serversViewModel.Items.Add(item);
            }
        }
        public async Task SaveServerItems(ServersViewModel serversViewModel)
        {
            // The whole list is written over each time, and SavePropertiesAsync then writes the
            // properties to storage.
            Properties["Servers"] = JsonConvert.SerializeObject(serversViewModel.Items);
            await SavePropertiesAsync();
        }
    }
}
