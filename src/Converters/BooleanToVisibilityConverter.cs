using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LinkTo.Converters;

public sealed class BooleanToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a bool counts as false, so null gives Collapsed unless reversed.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Get the bool value from the incoming object
        bool boolValue = false;
        if(value is bool b)
        {
            boolValue = b;
        }
        else if(value is bool?)
        {
            boolValue = ((bool?) value).GetValueOrDefault();
        }

        // Reverse the value in boolValue if the reverse parameter is passed to the converter.
        if(parameter != null && bool.Parse((string) parameter))
        {
            boolValue = !boolValue;
        }

        return boolValue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Get the Visibility value from the incoming object
        bool visValue = value is Visibility v && v == Visibility.Visible;

        // Unlike Convert, this accepts a bool parameter as well as text.
        if(parameter != null)
        {
            if(parameter is bool reverse ? reverse : bool.Parse(parameter.ToString() ?? string.Empty))
            {
                visValue = !visValue;
            }
        }

        return visValue;
    }
}
