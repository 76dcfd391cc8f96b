namespace FTPRush.Views
{
    /// <summary>
    /// The check box of the list rows, with a bindable IsChecked.
    /// </summary>
    public class CheckBox : Xamarin.Forms.CheckBox
    {
    }
}
