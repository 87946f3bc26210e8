/*
 * Converts text to a double and back to a grouped whole-number string.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;


namespace GUILib
{
    [ValueConversion(typeof(double), typeof(string))]
    public class IntToLBAConv : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Non-string input gives 0, and so does unparsable text, since TryParse zeroes its out
            // value.
            if (!(value is string))
                return 0.0;

            String s = (string)value;
            double ret;
            double.TryParse(s, System.Globalization.NumberStyles.Number, null, out ret);

            return ret;
        }

        public object ConvertBack(object value, Type targetType, object parameter,System.Globalization.CultureInfo culture)
        {
            // The long cast truncates: 1234567.8 becomes "1,234,567" under an en-US culture.
            return ((long)((double)value)).ToString("N0");
        }
    }


}
