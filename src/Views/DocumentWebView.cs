/*
 * Declares a view with two-way bindable Uri and Loading properties, plus a plain IsLocal flag and
 * a Finished handler field. Loading defaults to true, and the class has no rendering logic of its
 * own.
 */
using System;
using Xamarin.Forms;


namespace FTPRush
{
    public class DocumentWebView : View
    {

        /// <summary>
        /// Two-way binding sends changes made on the view back to the bound source.
        /// </summary>
        public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(string), typeof(DocumentWebView), null, BindingMode.TwoWay);

        public static readonly BindableProperty LoadingProperty = BindableProperty.Create(nameof(Loading), typeof(bool), typeof(DocumentWebView), true, BindingMode.TwoWay);

        /// <summary>
        /// This is a public field, not an event, so any holder can replace or invoke it.
        /// </summary>
        public EventHandler<EventArgs> Finished;

        public string Uri
        {
            get => (string)GetValue(UriProperty);
            set => SetValue(UriProperty, value);
        }

        public bool Loading
        {
            get => (bool)GetValue(LoadingProperty);
            set => SetValue(LoadingProperty, value);
        }

        public bool IsLocal { get; set; }

        public DocumentWebView()
        {
        }
    }
}
