using System;
using System.Globalization;
using Xamarin.Forms;

namespace FTPRush.Views
{
    /// <summary>
    /// Binds an enum to a picker's SelectedIndex both ways, and shows it as text.
    /// </summary>
    public class EnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof(int))
                return System.Convert.ToInt32(value);
            return value?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A picker with nothing selected (-1) leaves the bound value as it is.
            int index = (int)value;
            return index < 0 ? Binding.DoNothing : Enum.ToObject(targetType, index);
        }
    }
}
