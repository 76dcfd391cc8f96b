/*
 * Shows a popup for browsing local directories and picking files, then hands the picks back
 * through a task. GetUploads pushes a new page. The page's constructor replaces the static view
 * model and completion source, and GetUploads returns that source's task. The button, back and
 * item handlers then drive the view model and complete the task with the selected files, or with
 * null on cancel. Both fields are static, so opening another page replaces the ones the earlier
 * page's handlers use.
 */
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FTPRush.ViewModels;

namespace FTPRush.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SelectUploadPage : PopupPage
	{
		static LocalFileViewModel viewModel;
		/// <summary>
		/// Completed through TrySetResult, so a second completion from a repeated tap is ignored
		/// rather than throwing.
		/// </summary>
		static TaskCompletionSource<List<WingFileInfo>> tcs;
		public SelectUploadPage()
		{
			InitializeComponent();
			CloseWhenBackgroundIsClicked = false;
			BindingContext = viewModel = new LocalFileViewModel();
			tcs = new TaskCompletionSource<List<WingFileInfo>>();
			viewModel.ListDir();
		}

		async void OnButtonClicked(object sender, EventArgs args)
		{
			ImageButton button = (ImageButton)sender;
			switch (button.StyleId)
			{
				case "up":
					viewModel.ChangeDir("..");
					break;
				case "home":
					viewModel.ChangeDir(viewModel.Defaultdir);
					break;
				case "select_all":
					viewModel.SelectAll();
					break;
				case "select":
					await PopupNavigation.Instance.PopAsync(animate: true);
					List<WingFileInfo> result = new List<WingFileInfo> { };
					foreach (WingFileInfo v in viewModel.Items)
					{
						if (v.IsSelected)
						{
							// Rewrites the item's own Name to CurrentDir followed by the name, so
							// returned items carry the directory they were picked in.
							v.Name = viewModel.CurrentDir + v.Name;
							result.Add(v);
						}
						
					}
					tcs.TrySetResult(result);
					break;
				case "cancel":
					await PopupNavigation.Instance.PopAsync(animate: true);
					tcs.TrySetResult(null);
					break;
			}
		}
		protected override bool OnBackButtonPressed()
		{
			// The pop is not awaited, and returning true stops the platform's default back
			// handling.
			PopupNavigation.Instance.PopAsync(animate: true);
			tcs.TrySetResult(null);
			return true;
		}
		void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
		{
			var item = args.SelectedItem as WingFileInfo;
			if (item != null)
			{
				// Tapping a directory enters it, while tapping a file only toggles its selection.
				if (item.Dir)
				{
					viewModel.ChangeDir(item.Name);
				}
				else
				{
					item.IsSelected = !item.IsSelected;
				}
				// Manually deselect item
				ItemsListView.SelectedItem = null;
			}
		}
		public static Task<List<WingFileInfo>> GetUploads(INavigation inavigation)
		{
			// The constructor runs before tcs is read, so the caller gets this new page's task
			// even though the push is not awaited.
			inavigation.PushPopupAsync(new SelectUploadPage(), true);
			return tcs.Task;
		}
	}
}
