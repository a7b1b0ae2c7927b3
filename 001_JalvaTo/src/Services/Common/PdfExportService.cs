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

        await webView.EnsureCoreWebView2Async();

        var tcs = new TaskCompletionSource();
        // This is signalled on any navigation result, successful or not.
        webView.NavigationCompleted += (_, _) => tcs.TrySetResult();

        webView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
        await tcs.Task;

        var printSettings = webView.CoreWebView2.Environment.CreatePrintSettings();
        printSettings.ShouldPrintBackgrounds = true;
        // The page is A4 in inches (8.27 × 11.69), with half-inch margins on every side.
        printSettings.PageWidth = 8.27;
        printSettings.PageHeight = 11.69;
        printSettings.MarginTop = 0.5;
        printSettings.MarginBottom = 0.5;
        printSettings.MarginLeft = 0.5;
        printSettings.MarginRight = 0.5;

        await webView.CoreWebView2.PrintToPdfAsync(pdfPath, printSettings);

        hostPanel.Children.Remove(webView);
    }
}
