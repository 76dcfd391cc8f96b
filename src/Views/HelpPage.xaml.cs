/*
 * Shows help content in a web view whose source comes from FileHelper.GetBaseUrl().
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static FTPRush.WingHelper;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpPage : ContentPage
    {
        void OpenBrowser(string url)
        {
        }
        public HelpPage()
        {
            InitializeComponent();
            // The source is set once at construction and is not reloaded on each appearance.
            webview.Source = FileHelper.GetBaseUrl();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
