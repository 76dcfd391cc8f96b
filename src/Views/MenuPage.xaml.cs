/*
 * Builds the navigation menu: binds a view model with the header title, fills the list with five
 * entries, preselects the first, and passes each chosen entry's MenuType to App.SetActivePage.
 * SetSelectMenu lets other code move the highlight by list position.
 */
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using FTPRush.ViewModels;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage
    {
        /// <summary>
        /// Kept so SetSelectMenu can index it; the order of entries below defines each id.
        /// </summary>
        List<HomeMenuItem> menuItems;

        public MenuPage()
        {
            InitializeComponent();

            BindingContext = new BaseViewModel
            {
                Title = "Wing Client",
            };

            ListViewMenu.ItemsSource = menuItems = new List<HomeMenuItem>
            {
                new HomeMenuItem {Title = "Servers",      MenuType = MenuType.Login, Icon="server.png" },
                new HomeMenuItem {Title = "Local  Files", MenuType = MenuType.Local, Icon="local.png" },
                new HomeMenuItem {Title = "Remote Files", MenuType = MenuType.Main, Icon="file.png"  },
                new HomeMenuItem {Title = "Tasks List",   MenuType = MenuType.Tasks, Icon="transfer.png"},
                new HomeMenuItem {Title = "Help",         MenuType = MenuType.Help, Icon="help.png"   },
            };

            // Set before the handler is attached, so this first selection does not navigate.
            ListViewMenu.SelectedItem = menuItems[0];

            ListViewMenu.ItemSelected += async (sender, e) =>
            {
                // Ignores deselection events, where no item is selected.
                if (ListViewMenu.SelectedItem == null)
                {
                    return;
                }

                App.SetActivePage(((HomeMenuItem)e.SelectedItem).MenuType);
            };
        }

        public void SetSelectMenu(int id)
        {
            // id is a zero-based position (0 Servers to 4 Help); values outside 0 to 4 throw.
            ListViewMenu.SelectedItem = menuItems[id];
        }
    }
}
