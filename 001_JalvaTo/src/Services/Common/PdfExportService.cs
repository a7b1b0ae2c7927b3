using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace JalvaTo.Services.Common;

/// <summary>
/// WebView2 を使用して HTML を PDF に変換
/// </summary>
public static class PdfExportService
{
    /// <summary>
    /// HTML ファイルを PDF に変換する
    /// </summary>
    public static async Task ConvertHtmlToPdfAsync(string htmlPath, string pdfPath, DockPanel hostPanel)
    {
        // WebView2 can only navigate and print once it is in the visual tree and its core is
        // initialized. It is attached hidden so it does not appear on screen.
        var webView = new WebView2();
        hostPanel.Children.Add(webView);
        webView.Visibility = Visibility.Hidden;
        try
        {
            await webView.EnsureCoreWebView2Async();

            var tcs = new TaskCompletionSource<bool>();
            // This is signalled on any navigation result; a failed one ends the export.
            webView.NavigationCompleted += (_, e) => tcs.TrySetResult(e.IsSuccess);

            webView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
            if (!await tcs.Task)
                throw new InvalidOperationException("HTML could not be opened: " + htmlPath);

            var printSettings = webView.CoreWebView2.Environment.CreatePrintSettings();
            printSettings.ShouldPrintBackgrounds = true;
            // The page is A4 in inches (8.27 × 11.69), with half-inch margins on every side.
            printSettings.PageWidth = 8.27;
            printSettings.PageHeight = 11.69;
            printSettings.MarginTop = 0.5;
            printSettings.MarginBottom = 0.5;
            printSettings.MarginLeft = 0.5;
            printSettings.MarginRight = 0.5;

            if (!await webView.CoreWebView2.PrintToPdfAsync(pdfPath, printSettings))
                throw new InvalidOperationException("PDF could not be written: " + pdfPath);
        }
        finally
        {
            // The control and its browser process are released whether the export worked or not.
            hostPanel.Children.Remove(webView);
            webView.Dispose();
        }
    }
}
