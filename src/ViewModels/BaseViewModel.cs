/*
 * Gives view models change notification. ObservableObject stores a value and raises
 * PropertyChanged with the property's name. BaseViewModel adds a notifying Title and a plain Icon.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FTPRush.ViewModels
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies on every set, even when the value is unchanged; name defaults to the calling
        /// property's name.
        /// </summary>
        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            OnPropertyChanged(name);
        }

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class BaseViewModel : ObservableObject
    {
        string title;
        public string Title { get => title; set => SetProperty(ref title, value); }

        public string Icon { get; set; }
    }
}
