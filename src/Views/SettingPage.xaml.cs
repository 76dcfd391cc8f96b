/*
 * Settings screen bound to what SettingViewModel.Instance() returns; taps open popups for click
 * action, timeout and about, push the help page onto the main navigation stack, or open a mail
 * link.
 */
using Rg.Plugins.Popup.Extensions;
using FTPRush.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
	[XamlCompilation( XamlCompilationOptions.Compile )]
	public partial class SettingPage : ContentPage
	{
		private void OpenBrowser( String url )
		{
		}

		public SettingPage()
		{
			InitializeComponent();
			BindingContext = SettingViewModel.Instance();
		}

		protected override bool OnBackButtonPressed()
		{
            // Returning true marks the back press as handled by this page, so the default back
            // navigation is skipped and ConfirmExit decides what happens.
            this.ConfirmExit();
			return true;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
		}

		void ClickOnRemote_Tapped( object sender, System.EventArgs e )
		{
			var page = new SettingClickActionPage();
			Navigation.PushPopupAsync( page, true );
		}

		void TimeOut_Tapped( object sender, EventArgs e )
		{
			var page = new SettingTimeOutPage();
			Navigation.PushPopupAsync( page, true );
		}

		void Version_Tapped( object sender, System.EventArgs e )
		{
			var page = new AboutPage();
			Navigation.PushPopupAsync( page, true );
		}

		void Help_Tapped( object sender, System.EventArgs e )
		{
			// Help is pushed as a full page on the app's main NavigationPage instead of as a
			// popup.
			var page = new FTPRush.Views.HelpPage();
			(App.Current.MainPage as NavigationPage).PushAsync( page );
		}

		void Contact_Tapped( object sender, System.EventArgs e )
		{
			Device.OpenUri( new Uri( "mailto:support@ftpclient.example" ) );
		}
	}
}
