/*
 * A popup bound to the shared settings object, so its bindings can read values such as Version;
 * the close button pops it off the popup stack.
 */
using System;
using FTPRush.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : PopupPage
    {
        public AboutPage()
        {
            InitializeComponent();
            BindingContext = SettingViewModel.Instance();
        }

        async void OnCloseClicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
