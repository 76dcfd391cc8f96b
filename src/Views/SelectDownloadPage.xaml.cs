/*
 * Shows a popup folder browser and returns the chosen directory to an awaiting caller.
 * GetDownloadDir builds the page, whose constructor replaces the shared static completion source,
 * then returns that source's task. Taps and row selections move the view model between folders;
 * "select" completes with the current directory, while cancel or back completes with null.
 */
using System;
using System.Threading.Tasks;
using FTPRush.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SelectDownloadPage : PopupPage
	{
		LocalFileViewModel viewModel;
		/// <summary>
		/// Static so GetDownloadDir can hand out the task; each new page overwrites it.
		/// </summary>
		static TaskCompletionSource<string> tcs;
		public SelectDownloadPage ()
		{
			InitializeComponent ();
			CloseWhenBackgroundIsClicked = false;
			BindingContext = viewModel = new LocalFileViewModel ();

			tcs = new TaskCompletionSource<string> ();
			viewModel.ListDir ();
		}
		async void OnButtonClicked (object sender, EventArgs args)
		{
			var ctl = (ImageButton)sender;
			var id = ctl.StyleId;
			if (id == "up") {
				viewModel.ChangeDir ("..");
			}
			if (id == "home") {
				viewModel.ChangeDir (viewModel.Defaultdir);
			}
			if (id == "newdir")
			{
				var newdir = await CreateDirecotryPage.GetDirName (this.Navigation);
				if (newdir != null) {
					WingHelper.MkDir (viewModel.CurrentDir + newdir);
					viewModel.Refresh ();
				}
			}
			if (id == "select")
			{
				// The popup closes before the result is set, so the awaiting caller resumes after
				// it is gone.
				await PopupNavigation.Instance.PopAsync (true);
				tcs.TrySetResult (viewModel.CurrentDir);
			}
			if (id == "cancel")
			{
				await PopupNavigation.Instance.PopAsync (true);
				tcs.TrySetResult (null);
			}
		}
		protected override bool OnBackButtonPressed ()
		{
			PopupNavigation.Instance.PopAsync (true);
			tcs.TrySetResult (null);
			return true;
		}
		void OnItemSelected (object sender, SelectedItemChangedEventArgs args)
		{
			var item = args.SelectedItem as WingFileInfo;
			if (item == null)
				return;

			if (item.Dir) {
				viewModel.ChangeDir (item.Name);
			}

			// Clearing the selection lets the same row be tapped again.
			ItemsListView.SelectedItem = null;
		}

		static public Task<string> GetDownloadDir (INavigation inavigation)
		{
			// Not awaited; the returned task finishes only on select, cancel or back.
			inavigation.PushPopupAsync (new SelectDownloadPage (), true);
			return tcs.Task;
		}
	}
}
