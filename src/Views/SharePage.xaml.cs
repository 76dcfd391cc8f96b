/*
 * Shows a web link in an editable box, shares the box's current text on request, and returns to
 * the root page on OK.
 */
using System;
using static FTPRush.WingHelper;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SharePage : ContentPage
    {
        public SharePage(string weblink)
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates the editor from the XAML.
            WebLinkEditor.Text = weblink;
        }

        async void OnOKClicked(object sender, EventArgs args)
        {
            await Navigation.PopToRootAsync();
        }

        void OnShareClicked(object sender, EventArgs args)
        {
            // Reads the editor at click time, so any edits the user made are shared.
            FileHelper.ShareText(WebLinkEditor.Text);
        }

    }
}
