/*
 * Shows the server list through a view model the app fills, opens a details page with no server or
 * with the tapped one, and sends a chosen server to the main page for login. All three handlers
 * share one _inProcess flag, so taps are ignored while an earlier navigation is still awaited.
 */
using System;

using Xamarin.Forms;
using FTPRush.ViewModels;

namespace FTPRush.Views
{
	public partial class ServersPage : ContentPage
	{
		private  bool _inProcess = false;
        
		public ServersPage ()
		{
			InitializeComponent ();
			BindingContext = new FTPRush.ViewModels.ServersViewModel();

			var app = Application.Current as App;
			app.LoadServerItems(ViewModel);
		}

		async public void OnButtonClicked(object sender, EventArgs args)
		{
			// The flag is set before the await and cleared after it, so repeat taps during the
			// push open no second page.
			if(!_inProcess)
			{
				_inProcess = true;
				await (Application.Current.MainPage as NavigationPage).PushAsync(new ServerDetailsPage(ViewModel, null));
				_inProcess = false;
			}
		}

		async private void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			if(!_inProcess)
			{
				_inProcess = true;
				var item = e.Item as ServerItem;
                await (Application.Current.MainPage as NavigationPage).PushAsync(new ServerDetailsPage(ViewModel, item));
				_inProcess = false;
			}
        }

		public ServersViewModel ViewModel
		{
			get { return BindingContext as ServersViewModel; }
		}

		async private void OnConnectButtonClicked(object sender, System.EventArgs e)
		{
			if(!_inProcess)
			{
				_inProcess = true;

				ImageButton button = (ImageButton)sender;
				// The button sits two levels below the element whose binding context is the server
				// item.
				var serverItem = (ServerItem)button.Parent.Parent.BindingContext;

				await App.SetActivePage(MenuType.Main);
				await ((MainPage)App.GetPage(MenuType.Main)).Login(serverItem);

				_inProcess = false;
			}
		}

		protected override bool OnBackButtonPressed()
		{
			PageExtention.ConfirmExit(this);

			return true;
		}
    }
}
