// Stand-in for the Rg.Plugins.Popup package (not served by NuGet here): only the members the app calls.
// A popup is a page shown above the application's pages: pushing one makes it part of the running
// application (so its bindings, alerts and action sheets work) and sends it Appearing; popping it
// sends Disappearing. The host sends Back to the top popup first.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public bool CloseWhenBackgroundIsClicked
        {
            get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty);
            set => SetValue(CloseWhenBackgroundIsClickedProperty, value);
        }
    }
}

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        public static PopupNavigation Instance { get; } = new PopupNavigation();

        readonly List<PopupPage> _stack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack => _stack;

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            _stack.Add(page);
            page.Parent = Application.Current;
            Send(page, "SendAppearing");
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            if (_stack.Count == 0)
                throw new InvalidOperationException("No page in the popup stack");
            var page = _stack[_stack.Count - 1];
            _stack.RemoveAt(_stack.Count - 1);
            Send(page, "SendDisappearing");
            page.Parent = null;
            return Task.CompletedTask;
        }

        // Appearing and Disappearing are raised by Xamarin.Forms' internal senders, as a platform does.
        static void Send(Page page, string method) =>
            typeof(Page).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(page, null);
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtensions
    {
        public static Task PushPopupAsync(this INavigation navigation, PopupPage page, bool animate = true) =>
            PopupNavigation.Instance.PushAsync(page, animate);
    }
}

// The pages name this namespace but use none of its animations; a namespace of a referenced
// assembly exists only through a type.
namespace Rg.Plugins.Popup.Animations
{
    public class ScaleAnimation
    {
    }
}
