/*
 * Loads an image from the "Images" folder under the application base directory. OnLoad reads the
 * whole file during EndInit so the file is not held open, and Freeze makes the bitmap read-only
 * and usable from other threads.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalvaTo.Services.Common;

public static class ImageLoader
{
    public static ImageSource LoadIcon(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Images", fileName);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
