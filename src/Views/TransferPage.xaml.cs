/*
 * Shows the transfer task list in Xamarin.Forms. The constructor creates a TransferViewModel as
 * the binding context and gives it to the TransferManager singleton. Tapping a row opens an action
 * sheet that cancels, retries or shows details for that TransferItem. The back button goes through
 * an exit confirmation.
 */
using System;
using System.Threading.Tasks;
using FTPRush.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TransferPage : ContentPage
	{
		public TransferPage ()
		{
			InitializeComponent ();
            BindingContext = new TransferViewModel();

            // This must come after BindingContext is set, because ViewModel reads it and would
            // give the manager null before then.
            TransferManager.Instance().TransferViewModel = ViewModel;
        }

        async void Handle_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            if (e.Item == null)
                return;
            var item = e.Item as TransferItem;

            string editType;
            // Retry is offered only for failed tasks; every other state gets just delete and
            // details.
            if (item.TaskState == TaskState.Failed)
            {
                editType = await DisplayActionSheet("Action", "Cancel", null, "Delete Task", "Retry Task", "Task Details");

            }else
            {
                editType = await DisplayActionSheet("Action", "Cancel", null, "Delete Task", "Task Details");
            }

            // Choosing Cancel returns a string that matches none of the three branches.
            if (editType != null && editType.Equals("Delete Task"))
            {
                // Deleting cancels the item; nothing here removes it from the list.
                item.Cancel();

            }

            if(editType != null && editType.Equals("Retry Task"))
            {
                TransferManager.Instance().RetryTransfer(item);
            }

            if(editType != null && editType.Equals("Task Details"))
            {
                TaskDetailPage.ShowTaskDetail(Navigation, item);
            }
            ((ListView)sender).SelectedItem = null; //Take away the selection mark.

        }

        public TransferViewModel ViewModel
        {
            get
            {
                // This returns null if BindingContext is ever set to another type.
                return this.BindingContext as TransferViewModel;
            }

        }

        protected override bool OnBackButtonPressed()
        {
            PageExtention.ConfirmExit(this);
            // Returning true stops the default back navigation, so leaving the page is handled
            // only by ConfirmExit.
            return true;
        }


    }
}
