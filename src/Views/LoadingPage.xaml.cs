/*
 * Shows a popup bound to a transfer item that a background tap cannot close; both the close
 * handler and the back button cancel the item's token source and pop the popup.
 */
using System;
using FTPRush.ViewModels;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoadingPage : Rg.Plugins.Popup.Pages.PopupPage
	{
		public LoadingPage (TransferItem transferItem)
		{
			InitializeComponent();
			CloseWhenBackgroundIsClicked = false;
			BindingContext = transferItem;
		}

		async void OnClose(object sender, EventArgs e)
		{
			(BindingContext as TransferItem).CancelTokenSource.Cancel();
			await PopupNavigation.Instance.PopAsync (true);
		}

		protected override bool OnBackButtonPressed ()
		{
			PopupNavigation.Instance.PopAsync ();
			(BindingContext as TransferItem).CancelTokenSource.Cancel();
			// Returning true marks the back press as handled.
			return true;
		}
	}
}
