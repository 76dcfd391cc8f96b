/*
 * Lets the user add or edit one server entry and then connect with it or delete it. A null item
 * starts Add mode with a fresh detail model, while a non-null item is edited through the detail
 * model and shows the delete button. Connect saves, returns to the root page, switches to the main
 * page and logs in with the item; Delete removes the item from the shared server list and saves
 * the list.
 */
using System;
using FTPRush.ViewModels;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServerDetailsPage : ContentPage
    {
        private ServersViewModel serversViewModel;
        /// <summary>
        /// The constructor replaces this model's item only in Edit mode.
        /// </summary>
        private ServerDetailViewModel serverDetailsViewModel = new ServerDetailViewModel();
        public string ServerTitle { get; set; }
        private Mode m_mode;
        enum Mode
        {
            Add,
            Edit
        };
        public ServerDetailsPage(ServersViewModel viewModel, ServerItem item)
        {
            InitializeComponent();
            this.BindingContext = serverDetailsViewModel;
            serversViewModel = viewModel;
            if (item != null)
            {
                serverDetailsViewModel.ServerItem = item;
                m_mode = Mode.Edit;
                this.ServerTitle = "Edit Server";
                this.ButtonDelete.IsVisible = true;
            }
            else
            {
                m_mode = Mode.Add;
                this.ServerTitle = "Add Server";
            }
        }

        private async void Save()
        {
            // In Edit mode the item is not added again; the list is saved in both modes.
            if (m_mode == Mode.Add)
                serversViewModel.AddItem(serverDetailsViewModel.ServerItem);
            await ((App)Application.Current).SaveServerItems(serversViewModel);
        }

        private async void OnLoginButtonClicked(object sender, EventArgs e)
        {
            if (sender == ButtonConnect)
            {
                // If any of the four fields is empty, nothing is saved and the page does not
                // navigate.
                if (string.IsNullOrEmpty(Url.Text) || string.IsNullOrEmpty(Port.Text) || string.IsNullOrEmpty(UserName.Text) || string.IsNullOrEmpty(Password.Text))
                    return;
                Save();
                await Navigation.PopToRootAsync();
                await App.SetActivePage(MenuType.Main);
                ((MainPage)App.GetPage(MenuType.Main)).Login(serverDetailsViewModel.ServerItem);
            }

            if (sender == ButtonDelete)
            {
                // The list is still saved and the page still closes after the alert.
                if (serversViewModel.DeleteItem(serverDetailsViewModel.ServerItem) == false)
                {
                    await DisplayAlert("Remove server error!", "Error", "OK");
                }
                Save();
                await Navigation.PopToRootAsync();
            }
        }
    }
}
