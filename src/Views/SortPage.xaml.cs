/*
 * Shows a popup where the user picks a sort order and sort field, and hands the choice back as a
 * task. GetNewSortType builds the page, pushes it, and returns the task of the static completion
 * source that the constructor has just replaced. The constructor checks the controls that match
 * the old choice. Done, Cancel and Back each pop the popup and complete that task. Only Done reads
 * the controls back, so the other two return the old choice unchanged.
 */
using Rg.Plugins.Popup.Pages;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FTPRush.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SortPage : PopupPage
    {
        /// <summary>
        /// Static, so GetNewSortType can reach it; each new page replaces it.
        /// </summary>
        private static TaskCompletionSource<SortType> tcs;
        private SortType sortType;

        public SortPage(SortType oldType)
        {
            InitializeComponent();
            // The popup then closes only through the handlers below, and each of them completes
            // the task.
            CloseWhenBackgroundIsClicked = false;
            tcs = new TaskCompletionSource<SortType>();
            sortType = oldType;
            // Any order other than Ascending checks Descending.
            if (sortType.sortOder == SortOrder.Ascending)
            {
                Ascending.IsChecked = true;
            }
            else
            {
                Descending.IsChecked = true;
            }
            // If sortBy matches none of these four values, no field option is checked.
            if (sortType.sortBy == SortBy.ByName)
            {
                ByName.IsChecked = true;
            }
            if (sortType.sortBy == SortBy.ByDate)
            {
                ByDate.IsChecked = true;
            }
            if (sortType.sortBy == SortBy.BySize)
            {
                BySize.IsChecked = true;
            }
            if (sortType.sortBy == SortBy.ByType)
            {
                ByType.IsChecked = true;
            }
        }

        public static Task<SortType> GetNewSortType(INavigation navigation, SortType oldType)
        {
            var page = new SortPage(oldType);
            // The push is not awaited, so the caller waits on the returned task and not on the
            // navigation.
            navigation.PushPopupAsync(page);
            return tcs.Task;
        }

        public async void OnCancelClicked(object sender, EventArgs args)
        {

            await PopupNavigation.Instance.PopAsync(true);
            // The result is set after the pop finishes, so a caller resumes once the popup is
            // gone.
            tcs.TrySetResult(sortType);
        }

        public async void OnDoneClicked(object sender, EventArgs args)
        {
            if (Ascending.IsChecked)
            {
                sortType.sortOder = SortOrder.Ascending;
            }
            else
            {
                sortType.sortOder = SortOrder.Descending;
            }
            // These checks run in turn, so if several boxes were checked the last one wins. If
            // none is checked, sortBy keeps its old value.
            if (ByName.IsChecked)
            {
                sortType.sortBy = SortBy.ByName;
            }
            if (ByDate.IsChecked)
            {
                sortType.sortBy = SortBy.ByDate;
            }
            if (BySize.IsChecked)
            {
                sortType.sortBy = SortBy.BySize;
            }
            if (ByType.IsChecked)
            {
                sortType.sortBy = SortBy.ByType;
            }
            await PopupNavigation.Instance.PopAsync(true);
            tcs.TrySetResult(sortType);
        }

        protected override bool OnBackButtonPressed()
        {
            PopupNavigation.Instance.PopAsync(true);
            tcs.TrySetResult(sortType);
            // Returning true marks the back press as handled, so the platform does not also run
            // its own back navigation.
            return true;
        }
    }
}
