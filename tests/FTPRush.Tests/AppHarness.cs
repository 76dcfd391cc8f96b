using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FTPRush;
using FTPRush.ViewModels;
using FTPRush.Views;
using PlatformStandIn;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FTPRush.Tests
{
    /// <summary>
    /// Runs the real App on the platform stand-in, and acts on its pages as a user does.
    /// </summary>
    public abstract class AppHarness : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so both folders, each named by a new
        /// GUID under the temp folder, exist by the time Restart passes them to Host.Init.
        /// </summary>
        protected readonly string DataDir = NewFolder(), Storage = NewFolder();
        protected App App;

        protected static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "ftprush-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        protected string Download => WingHelper.WithSeparator(Host.DownloadFolder);

        protected AppHarness()
        {
            // Host's settings outlive the previous test, so each test starts from Android with no
            // queued answers and an empty log.
            Host.RuntimePlatform = Device.Android;
            Host.Answers.Clear();
            lock (Host.Log)
                Host.Log.Clear();
            Restart();
        }

        /// <summary>A new App in the same data folder, as after the user restarted the app.</summary>
        protected void Restart()
        {
            // Init gets the same two folders on every call, so a restarted App works on the files
            // the previous one left.
            Host.Init(DataDir, Storage);
            App = Host.Start(() => new App());
        }

        public virtual void Dispose()
        {
            Host.Invoke(() =>
            {
                // Popups live on the PopupNavigation singleton, not on the App, so they are popped
                // here to keep a leftover one from being found by Popup<T>() in the next test.
                while (PopupNavigation.Instance.PopupStack.Count > 0)
                    PopupNavigation.Instance.PopAsync();
            });
        }

        protected static T Ui<T>(Func<T> func) => Host.Invoke(func);
        protected static void Ui(Action action) => Host.Invoke(action);
        protected static void WaitFor(Func<bool> condition, int seconds = 30) => Host.WaitFor(condition, seconds);

        /// <summary>
        /// Each getter casts what App.GetPage returns for that menu entry: Login gives ServersPage
        /// and Help gives SettingPage.
        /// </summary>
        protected static ServersPage ServersPage => Ui(() => (ServersPage)FTPRush.App.GetPage(MenuType.Login));
        protected static MainPage MainPage => Ui(() => (MainPage)FTPRush.App.GetPage(MenuType.Main));
        protected static LocalFilePage LocalPage => Ui(() => (LocalFilePage)FTPRush.App.GetPage(MenuType.Local));
        protected static TransferPage TransferPage => Ui(() => (TransferPage)FTPRush.App.GetPage(MenuType.Tasks));
        protected static SettingPage SettingPage => Ui(() => (SettingPage)FTPRush.App.GetPage(MenuType.Help));

        /// <summary>
        /// Null both when no popup is open and when the top popup is of another type.
        /// </summary>
        protected static T Popup<T>() where T : PopupPage =>
            Ui(() => PopupNavigation.Instance.PopupStack.LastOrDefault() as T);

        /// <summary>
        /// Looks the field up on the runtime type; an unknown name makes GetField return null and
        /// GetValue then throws.
        /// </summary>
        protected static T Field<T>(object page, string name) =>
            (T)page.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(page);

        protected static T ViewModel<T>(Page page) => Ui(() => (T)page.BindingContext);

        /// <summary>
        /// Depth first, each parent before its children; each child list is copied with ToList
        /// before it is walked.
        /// </summary>
        protected static IEnumerable<Element> Tree(Element element)
        {
            yield return element;
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                foreach (var descendant in Tree(child))
                    yield return descendant;
        }

        /// <summary>Taps the toolbar button with that StyleId.</summary>
        protected static void Tap(Page page, string styleId) => Ui(() =>
            ((IButtonController)Tree(page).OfType<ImageButton>().First(b => b.StyleId == styleId)).SendClicked());

        protected static void Click(object button) => Ui(() => ((IButtonController)button).SendClicked());

        protected static void TapCell(Page page, string text) => Ui(() =>
        {
            // Searches every section of the first TableView for the TextCell with that text and
            // reports it to the table model as selected, as a tap on the row would.
            var table = Tree(page).OfType<TableView>().First();
            ((ITableViewController)table).Model.RowSelected(table.Root.SelectMany(s => s).OfType<TextCell>().First(c => c.Text == text));
        });

        /// <summary>Taps a list row, as ItemSelected reports it.</summary>
        protected static void Select(Page page, string listName, Func<WingFileInfo, bool> which) => Ui(() =>
        {
            var list = (ListView)page.FindByName(listName);
            list.SelectedItem = list.ItemsSource.Cast<WingFileInfo>().First(which);
        });

        /// <summary>The row's own view, made from the list's template for that item.</summary>
        protected static View Row(ListView list, object item)
        {
            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            int index = list.ItemsSource.Cast<object>().ToList().IndexOf(item);
            // The cell comes from the list's item template at the item's position in ItemsSource.
            var cell = (ViewCell)items[index];
            // Setting the list as parent joins the cell's view to the list's element tree.
            cell.Parent = list;
            return cell.View;
        }

        /// <summary>Taps the action image of a file row (the ... button).</summary>
        protected static void TapRowAction(Page page, string listName, string name) => Ui(() =>
        {
            var list = (ListView)page.FindByName(listName);
            var item = list.ItemsSource.Cast<WingFileInfo>().First(i => i.Name == name);
            // The action image is the first Image in the row that has a gesture recognizer; its
            // first recognizer is fired as a tap.
            var image = Tree(Row(list, item)).OfType<Image>().First(i => i.GestureRecognizers.Count > 0);
            ((TapGestureRecognizer)image.GestureRecognizers[0]).SendTapped(image);
        });

        /// <summary>Answers the next dialogs: a bool for an alert, a button for an action sheet.</summary>
        protected static void Answer(params object[] answers) => Host.Answer(answers);

        /// <summary>Types a name into the open name popup (new folder, rename) and confirms it.</summary>
        protected static void EnterName(string name)
        {
            WaitFor(() => Popup<CreateDirecotryPage>() != null || Popup<RenamePage>() != null);
            Ui(() =>
            {
                var popup = PopupNavigation.Instance.PopupStack.Last();
                // The first Entry is filled and the first Button clicked, so the confirm button
                // must come first among the popup's Buttons.
                Tree(popup).OfType<Entry>().First().Text = name;
                ((IButtonController)Tree(popup).OfType<Button>().First()).SendClicked();
            });
        }

        protected static bool Logged(string kind, string value) => Host.Logged(kind, value);
    }
}
