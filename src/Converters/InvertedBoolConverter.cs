/*
 * Converts a bound value to its negation in both directions; null or any value that is not a bool
 * counts as false, so it gives true.
 */
using System.Globalization;

namespace HydroPal.Converters
{
    /// <summary>
    /// Negates a bound bool in both directions.
    /// </summary>
    public class InvertedBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }
    }
}
