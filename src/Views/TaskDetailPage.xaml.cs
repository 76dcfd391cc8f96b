/*
 * Shows one transfer item's details in a popup bound to that item; the static helper builds and
 * pushes it, and the close handler pops it.
 */
using FTPRush.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TaskDetailPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        public TaskDetailPage(TransferItem transferItem)
        {
            InitializeComponent();

            // Background taps do not dismiss it, so the close handler is the way out.
            CloseWhenBackgroundIsClicked = false;
            BindingContext = transferItem;
        }

        public static void ShowTaskDetail(INavigation navigation, TransferItem transferItem)
        {
            var taskDetailPage = new TaskDetailPage(transferItem: transferItem);
            // Not awaited, so the call returns before the popup appears.
            navigation.PushPopupAsync(taskDetailPage);
        }

        private async void OnClose(object sender, System.EventArgs e)
        {
            // Pops the topmost popup on the shared popup stack.
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
