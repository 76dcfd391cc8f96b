/*
 * Inverts a boolean for bindings in both directions.
 */
using System;
using System.Globalization;

using Xamarin.Forms;

namespace FTPRush.Views
{
    public class NegateBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value throws, since it is cast straight to bool.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
