/*
 * Maps a bound connection flag to an icon key: true gives "Pipe" and false gives
 * "PipeDisconnected". Anything that isn't a bool, including null, gives "QuestionMark".
 */
using System.Globalization;
using System.Windows.Data;

namespace LinkTo.Converters;

public sealed class PipeStateToIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if(value is bool b)
        {
            return b
                       ? "Pipe"
                       : "PipeDisconnected";
        }

        return "QuestionMark";
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
