/*
 * Turns StackLayouts into radio buttons. Each behaviour registers itself in a static list while
 * attached. A tap on its layout clears IsChecked on every other registered behaviour with the same
 * GroupName under the same page, then sets its own.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace FTPRush.Views
{
    /// <summary>
    /// Makes a StackLayout a radio button: a tap checks it and unchecks the others of its group on
    /// the same page.
    /// </summary>
    public class RadioBehavior : Behavior<StackLayout>
    {
        /// <summary>
        /// Shared by all instances; an entry leaves only on detach, so a behaviour stays reachable
        /// until its layout is detached.
        /// </summary>
        static readonly List<RadioBehavior> attached = new List<RadioBehavior>();

        public static readonly BindableProperty IsCheckedProperty =
            BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(RadioBehavior), false);

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public string GroupName { get; set; }

        StackLayout layout;
        readonly TapGestureRecognizer tap = new TapGestureRecognizer();

        public RadioBehavior()
        {
            tap.Tapped += (sender, e) => Check();
        }

        protected override void OnAttachedTo(StackLayout bindable)
        {
            base.OnAttachedTo(bindable);
            layout = bindable;
            layout.GestureRecognizers.Add(tap);
            attached.Add(this);
        }

        protected override void OnDetachingFrom(StackLayout bindable)
        {
            layout.GestureRecognizers.Remove(tap);
            attached.Remove(this);
            base.OnDetachingFrom(bindable);
        }

        void Check()
        {
            foreach (var other in attached.Where(o => o != this && o.GroupName == GroupName && Root(o.layout) == Root(layout)))
                other.IsChecked = false;
            IsChecked = true;
        }

        static Element Root(Element element)
        {
            // Climbs to the nearest Page, or to the topmost element when the layout is not on a
            // page; Check compares these roots to keep groups on different pages apart.
            while (element.Parent != null && !(element is Page))
                element = element.Parent;
            return element;
        }
    }
}
