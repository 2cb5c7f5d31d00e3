/*
 * One-way binding converter that returns true when the bound value is non-null and false when it
 * is null.
 */
using System.Globalization;
using System.Windows.Data;

namespace LinkTo.Converters;

public class NullToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value != null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
