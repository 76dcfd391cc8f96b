/*
 * A popup that binds to the shared settings view model, saves it when Done is tapped and then
 * closes itself; background taps and the back button do not dismiss it.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

using FTPRush.ViewModels;

namespace FTPRush.Views
{
    public partial class SettingClickActionPage : PopupPage
    {
        public SettingClickActionPage()
        {
            InitializeComponent();

            BindingContext = SettingViewModel.Instance();
			this.CloseWhenBackgroundIsClicked = false;
        }

        async public void OnDoneClicked(object sender, EventArgs args)
        {
            SettingViewModel.Save();
            await PopupNavigation.Instance.PopAsync(true);
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true swallows the back press.
            return true;
        }
    }
}
