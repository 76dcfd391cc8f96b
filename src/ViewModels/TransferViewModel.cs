/*
 * Lists the transfer tasks and keeps ActiveCount current for the tab badge. ActiveCount is
 * re-announced whenever the collection changes and whenever an added item's TaskState changes.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace FTPRush.ViewModels
{
    public class TransferViewModel : BaseViewModel
    {
        public ObservableCollection<TransferItem> Items { get; } = new ObservableCollection<TransferItem>();

        public TransferViewModel()
        {
            Items.CollectionChanged += (sender, e) => OnPropertyChanged(nameof(ActiveCount));
        }

        /// <summary>
        /// The number of running tasks for the tab's badge; empty when none runs.
        /// </summary>
        public string ActiveCount
        {
            get
            {
                int count = Items.Count(item => item.TaskState == TaskState.Running);
                return count == 0 ? "" : count.ToString();
            }
        }

        public void AddItem(TransferItem item)
        {
            // Items must be added through AddItem; an item added straight to Items would not
            // re-announce the badge when its state changes.
            item.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(TransferItem.TaskState))
                    OnPropertyChanged(nameof(ActiveCount));
            };
            Items.Add(item);
        }
    }
}
