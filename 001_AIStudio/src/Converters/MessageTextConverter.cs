/*
 * Turns a boolean into the speaker label shown for a message: true gives "You" and false gives
 * "Assistant". A null or non-boolean value makes the cast throw, and converting back is
 * unsupported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace AIStudio.Converters
{
    public class MessageTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value ? "Assistant" : "You";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
