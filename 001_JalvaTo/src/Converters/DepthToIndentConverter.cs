using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JalvaTo.Converters;

/// <summary>
/// ツリーの深さを左余白に変換するコンバーター
/// </summary>
/// <remarks>
/// Each level indents by 16 pixels, so depth 0 has no margin and depth 2 is 32 pixels in. A value
/// that is not an int gives no margin.
/// </remarks>
public class DepthToIndentConverter : IValueConverter
{
    private const double IndentPerLevel = 16;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is int depth
            ? new Thickness(depth * IndentPerLevel, 0, 0, 0)
            : new Thickness(0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only used one way; the depth is never written back.
        return Binding.DoNothing;
    }
}
