/*
 * Decides whether a link points to a local image file and shows such an image in a separate
 * window. IsPreviewableImage checks only that the URI is a file URI and has a known extension.
 * Show opens a 900×700 window, centred on its owner, with the image at its natural size inside
 * scroll bars. A missing file, or one of the listed load errors, is logged and reported in a
 * warning box instead of a window.
 */
using JalvaTo.Tools;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace JalvaTo.Services.Common;

public static class ImagePreviewService
{
    /// <summary>
    /// The extensions are lowercase; the caller's extension is lowercased before comparing, so
    /// ".PNG" also matches.
    /// </summary>
    private static readonly string[] PreviewableExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tiff", ".tif"];

    public static bool IsPreviewableImage(Uri? uri)
    {
        // Non-file URIs such as http links, and a null URI, return false.
        if (uri is not { IsFile: true }) return false;
        var ext = Path.GetExtension(uri.LocalPath).ToLowerInvariant();
        return PreviewableExtensions.Contains(ext);
    }

    public static void Show(System.Windows.Window owner, string imagePath)
    {
        // The same formatted message goes to the log and to the warning box.
        if (!File.Exists(imagePath))
        {
            new ErrorService().LogNoStop(string.Format(Messages.MSG_FILE_NOT_FOUND, imagePath), "ImagePreview");
            MessageBox.Show(owner, string.Format(Messages.MSG_FILE_NOT_FOUND, imagePath), Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // With OnLoad the file is decoded during EndInit, inside the try, so a corrupt or
            // unreadable image is caught below rather than failing later during rendering.
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(imagePath);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();

            var w = new System.Windows.Window
            {
                Owner = owner,
                Title = Path.GetFileName(imagePath),
                Width = 900,
                Height = 700,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            w.Content = new System.Windows.Controls.ScrollViewer
            {
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Content = new System.Windows.Controls.Image
                {
                    Source = bmp,
                    Stretch = System.Windows.Media.Stretch.None
                }
            };
            // Show is not modal; the method returns at once and the window lives on as a child of
            // owner.
            w.Show();
        }
        catch (Exception ex) when (
            ex is NotSupportedException
            or FileFormatException
            or IOException
            or UnauthorizedAccessException)
        {
            // Only the four listed exception types are handled here; any other exception reaches
            // the caller.
            new ErrorService().LogNoStop(ex, "ImagePreview");
            MessageBox.Show(owner, ex.Message, Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
