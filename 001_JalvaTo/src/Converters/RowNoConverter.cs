using System.Globalization;
using System.Windows.Data;

namespace JalvaTo.Converters;

/// <summary>
/// Shows a row's RowNo as text. RowNo 0 marks a new row not yet saved and shows blank.
/// </summary>
public class RowNoConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int rowNo && rowNo != 0)
            return rowNo.ToString(culture);
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The column is read-only, so the text is never written back.
        return Binding.DoNothing;
    }
}
