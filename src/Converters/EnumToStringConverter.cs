/*
 * One-way display converter that turns an enum value into space-separated words. Any other value
 * falls back to its ToString text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace LinkTo.Converters;

internal partial class EnumToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if(value is Enum e)
        {
            return string.Join(" ", WordBoundary().Split(e.ToString()));
        }

        return value.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Splits before an uppercase letter that starts a new word, but never at the start or inside
    /// an acronym. For example, "HIDMode" becomes "HID Mode", and "ModeA" stays unsplit.
    /// </summary>
    [GeneratedRegex(@"(?<!^)(?=[A-Z](?![A-Z]|$))")]
    private static partial Regex WordBoundary();
}
