/*
 * Checks the rules for transfer results and for the active count. SetTransferResult keeps Succeed
 * and Cancel as given and shows TryAgain and Failed as Failed. TransferViewModel.ActiveCount
 * follows each item's state as it changes.
 */
using FTPRush.ViewModels;
using Xunit;

namespace FTPRush.Tests
{
    public class TransferRuleTests : AppHarness
    {
        [Theory]
        [InlineData(TaskState.Succeed, TaskState.Succeed)]
        [InlineData(TaskState.Cancel, TaskState.Cancel)]
        [InlineData(TaskState.TryAgain, TaskState.Failed)]
        [InlineData(TaskState.Failed, TaskState.Failed)]
        public void SetTransferResultKeepsSucceedAndCancel_AndFailsTheRest(TaskState end, TaskState shown)
        {
            var item = new TransferItem();
            item.SetTransferResult(end);
            Assert.Equal(shown, item.TaskState);
        }

        [Fact]
        public void ActiveCountCountsRunningTasks_AndIsEmptyWhenNoneRuns()
        {
            var tasks = new TransferViewModel();
            var first = new TransferItem();
            var second = new TransferItem();
            tasks.AddItem(first);
            tasks.AddItem(second);
            // ActiveCount is a string. Two freshly added items both count as running.
            Assert.Equal("2", tasks.ActiveCount);
            first.SetTransferResult(TaskState.Succeed);
            second.SetTransferResult(TaskState.TryAgain);
            // With no item running, the count is the empty string rather than "0".
            Assert.Equal("", tasks.ActiveCount);
            // Restart puts the item that ended as TryAgain back among the running ones, so the
            // count rises to one.
            second.Restart();
            Assert.Equal("1", tasks.ActiveCount);
        }
    }
}
