/*
 * Shows a popup that asks for a directory name and hands the answer back as a Task<string>.
 * GetDirName builds the page, pushes it and returns the task. Done completes that task with the
 * entry's text, while Cancel and the back button complete it with null. Each new page replaces the
 * static completion source, so the task comes from the page built last.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Rg.Plugins.Popup;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Services;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateDirecotryPage : PopupPage
    {
        //For Data Interactivity
        static TaskCompletionSource<string> tcs;

        public CreateDirecotryPage()
        {
            InitializeComponent();
            // ... Tell the popup page NOT to close when clicked outside the bounds of
            //      the popup page.  (It normally closes on outside clicks.)
            this.CloseWhenBackgroundIsClicked = false;

            //Preparing EventHandler for result
            tcs = new TaskCompletionSource<string>();
        }

        public async void OnCancelClicked(object sender, EventArgs args)
        {
            await PopupNavigation.Instance.PopAsync(true);
            // TrySetResult ignores a second completion instead of throwing.
            tcs.TrySetResult(null);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            DirNameEntry.Focus();
        }

        public async void OnDoneClicked(object sender, EventArgs args)
        {
            await PopupNavigation.Instance.PopAsync(true);
            tcs.TrySetResult(DirNameEntry.Text);
        }

        protected override bool OnBackButtonPressed()
        {
            PopupNavigation.Instance.PopAsync(true);
            tcs.TrySetResult(null);
            // Returning true marks the back press as handled, so the page underneath is not
            // navigated back.
            return true;
        }

        public static Task<string> GetDirName(INavigation navigation)
        {
            // The constructor assigns the fresh completion source, so the page must be built
            // before tcs.Task is read.
            CreateDirecotryPage createPopup = new CreateDirecotryPage();
            // The push is not awaited, and the returned task completes only when the popup is
            // dismissed.
            navigation.PushPopupAsync(createPopup);
            return tcs.Task;
        }
    }
}
