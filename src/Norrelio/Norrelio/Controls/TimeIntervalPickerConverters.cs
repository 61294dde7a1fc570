/*
 * WPF binding converters between the picker's int properties and other units. One maps an int to a
 * double for a numeric editor and back, falling back to NaN in one direction and 0 in the other.
 * The other scales seconds to milliseconds.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Norrelio.Controls
{
    public class DoubleToNullableIntConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is int intVal)
            {
                return (double)intVal;
            }
            // Any input that is not an int, including null, shows as NaN.
            return double.NaN;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is double doubleVal)
            {
                if (double.IsNaN(doubleVal) || double.IsInfinity(doubleVal))
                {
                    return 0;
                }
                // Math.Round defaults to round-half-to-even, so 2.5 gives 2 and 3.5 gives 4.
                return (int)Math.Round(doubleVal);
            }
            if (value == null)
            {
                return 0;
            }
            // Other types go through their text. TryParse uses the current culture, and
            // unparseable text also returns 0.
            string text = value.ToString() ?? "";
            if (double.TryParse(text, out double parsed))
            {
                if (double.IsNaN(parsed) || double.IsInfinity(parsed))
                {
                    return 0;
                }
                return (int)Math.Round(parsed);
            }
            return 0;
        }
    }

    public class SecondsToMillisecondsConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is int sec)
            {
                return sec * 1000;
            }
            return 0;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is int ms)
            {
                // Integer division truncates, so 1,999 ms converts back to 1 s.
                return ms / 1000;
            }
            return 0;
        }
    }
}
