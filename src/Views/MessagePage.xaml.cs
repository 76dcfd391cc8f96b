/*
 * Shows a popup with the given message that cannot be dismissed by tapping outside it or by
 * pressing back.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Rg.Plugins.Popup.Pages;


namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessagePage : Rg.Plugins.Popup.Pages.PopupPage
    {
        public MessagePage(string Msg)
        {
            InitializeComponent();

            this.CloseWhenBackgroundIsClicked = false;
            label.Text = Msg;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press.
            return true;
        }
    }
}
