/*
 * NavigationPage subclass that hides the separator line under the navigation bar on iOS; other
 * platforms are unaffected.
 */
using Xamarin.Forms;
using PlatformConfiguration = Xamarin.Forms.PlatformConfiguration;

public class TitleViewNavigationPage : NavigationPage
    {
        public TitleViewNavigationPage(Page root) : base(root)
        {
            PlatformConfiguration.iOSSpecific.NavigationPage.SetHideNavigationBarSeparator(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
        }
       
    }
