/*
 * Checks that the app starts with its five tabs titled in this order, and that App.GetPage maps
 * MenuType.Main and MenuType.Local to their page types.
 */
using System.Linq;
using FTPRush.ViewModels;
using FTPRush.Views;
using Xunit;

namespace FTPRush.Tests
{
    public class StartTests : AppHarness
    {
        [Fact]
        public void TheAppComesUpWithItsFiveTabs()
        {
            Assert.Equal(new[] { "Servers", "Remote", "Local", "Transfer", "Setting" }, Ui(() => App.m_rootPage.Children.Select(p => p.Title).ToArray()));
            Assert.IsType<MainPage>(Ui(() => FTPRush.App.GetPage(MenuType.Main)));
            Assert.IsType<LocalFilePage>(Ui(() => FTPRush.App.GetPage(MenuType.Local)));
        }
    }
}
