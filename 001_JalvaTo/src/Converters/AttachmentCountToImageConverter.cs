using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using JalvaTo.Services.Common;

namespace JalvaTo.Converters;

/// <summary>
/// Turns a row's AttachmentCount into the icon of its attachment button: one icon when there are
/// attachments, another when there are none.
/// </summary>
public class AttachmentCountToImageConverter : IValueConverter
{
    private static ImageSource? _attachmentIcon;
    private static ImageSource? _noAttachmentIcon;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The icons are loaded on first use and shared, since they are frozen.
        if (value is int count && count > 0)
            return _attachmentIcon ??= ImageLoader.LoadIcon("Attachment.png");
        return _noAttachmentIcon ??= ImageLoader.LoadIcon("AttachmentNone.png");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The binding is one-way.
        return Binding.DoNothing;
    }
}
