/*
 * Builds a five-tab shell in which each tab is a navigation page wrapping one content page, styles
 * the tab bar per platform, and shows a badge on the Transfer tab. The order of the Add calls sets
 * the integer ids that GetPage and NavigateAsync use: 0 Servers, 1 Remote, 2 Local, 3 Transfer, 4
 * Setting.
 */
using System.Threading.Tasks;
using Xamarin.Forms.PlatformConfiguration;
using Plugin.Badge.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
namespace FTPRush.Views
{
    public class RootPage : Xamarin.Forms.TabbedPage
    {
        public RootPage()
        {
            var serversPage = new TitleViewNavigationPage(new ServersPage())
            {
                Icon = "server.png",
                Title = "Servers"
            };

            var remoteFilePage = new TitleViewNavigationPage(new MainPage())
            {
                Icon = "file.png",
                Title = "Remote"
            };

            var localFilePage = new TitleViewNavigationPage(new LocalFilePage())
            {
                Icon = "local.png",
                Title = "Local"
            };

            var transferPage = new TitleViewNavigationPage(new TransferPage())
            {
                Icon = "transfer.png",
                Title = "Transfer"
            };

            var settingPage = new TitleViewNavigationPage(new SettingPage())
            {
                Icon = "about.png",
                Title = "Setting"
            };

            // Add the child pages
            Children.Add(serversPage);
            Children.Add(remoteFilePage);
            Children.Add(localFilePage);
            Children.Add(transferPage);
            Children.Add(settingPage);
            if (Device.RuntimePlatform == Device.iOS)
            {
                this.BarBackgroundColor = Color.FromHex("#ca5100");
            } else
            {
                this.BarBackgroundColor = Color.FromHex("#d16a25");
            }
            // These Android-specific settings put the tabs at the bottom and have no effect on
            // other platforms.
            this.On<Android>().SetToolbarPlacement(ToolbarPlacement.Bottom);
            this.On<Android>().SetBarSelectedItemColor(Color.Black);
            this.On<Android>().SetBarItemColor(Color.White);
            this.Effects.Add(new NoShiftEffect());
            this.Effects.Add(new TintColorEffect());
            // ActiveCount resolves against the transfer view model assigned as BindingContext
            // below, which child pages inherit, so the badge follows the active transfer count.
            transferPage.SetBinding(TabBadge.BadgeTextProperty, "ActiveCount");
            BindingContext = TransferManager.Instance().TransferViewModel;
        }

        public Page GetPage(int id)
        {
            // This returns the content page inside the tab rather than the tab, and an id outside
            // 0–4 throws.
            NavigationPage page = Children[id] as NavigationPage;
            return page.RootPage;
        }

        public async Task NavigateAsync(int id)
        {
            // Nothing is awaited, so the tab switch happens synchronously and the returned task is
            // already complete.
            this.CurrentPage = Children[id];
        }
    }
}
