/*
 * Timeout settings popup bound to SettingViewModel.Instance(); this page's code closes it only
 * from the Done handler, which saves first.
 */
using FTPRush.ViewModels;
using System;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
	[XamlCompilation( XamlCompilationOptions.Compile )]
	public partial class SettingTimeOutPage : PopupPage
	{
		public SettingTimeOutPage()
		{
			InitializeComponent();
			BindingContext = SettingViewModel.Instance();
			// Background taps and, below, back presses do not close the popup.
			this.CloseWhenBackgroundIsClicked = false;
		}

		public async void OnDoneClicked( object sender, EventArgs args )
		{
			// Saving happens before PopAsync, so settings are stored before the popup closes.
			SettingViewModel.Save();
			await PopupNavigation.Instance.PopAsync( true );
		}

		protected override bool OnBackButtonPressed()
		{
			return true;
		}
	}
}
