/*
 * Popup that asks for a new name and returns the answer as a task. GetNewName pushes the page and
 * returns the task its constructor created. Cancel, Done and the back button each pop the popup
 * and complete that task. The result is null on cancel, on back, or when the name is unchanged;
 * otherwise it is the edited text.
 */
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RenamePage : PopupPage
    {
        /// <summary>
        /// Static, so each new page replaces it, and GetNewName must read it right after
        /// construction, before another RenamePage is built.
        /// </summary>
        static TaskCompletionSource<string> tcs;
        public RenamePage(string oldname)
        {
            InitializeComponent();

            CloseWhenBackgroundIsClicked = false; //set to true for closing when clicking outside of popup
            NewNameEntry.Text = oldname;
            m_oldname = oldname;
            tcs = new TaskCompletionSource<string>();
        }

        string m_oldname;
        public async void OnCancelClicked(object sender, EventArgs args)
        {
            await PopupNavigation.Instance.PopAsync(true);
            // TrySetResult keeps a second tap from throwing once the task is already completed.
            tcs.TrySetResult(null);
        }

        public async void OnDoneClicked(object sender, EventArgs args)
        {
            if (m_oldname == NewNameEntry.Text)
            {
                await PopupNavigation.Instance.PopAsync(true);
                tcs.TrySetResult(null);
                return;
            }

            await PopupNavigation.Instance.PopAsync(true);
            tcs.TrySetResult(NewNameEntry.Text);
        }

        protected override bool OnBackButtonPressed()
        {
            PopupNavigation.Instance.PopAsync(true);
            tcs.TrySetResult(null);

            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            NewNameEntry.Focus();
        }

        public static Task<string> GetNewName(INavigation navigation, string oldname)
        {
            var popup = new RenamePage(oldname);
            navigation.PushPopupAsync(popup);
            return tcs.Task;
        }
    }
}
