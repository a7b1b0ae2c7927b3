/*
 * Displays previously generated HTML files, one per category, in an embedded browser. Each
 * label/path pair becomes a toolbar button that navigates to its file, and the first pair is shown
 * when the dialog opens.
 */
namespace JalvaTo.Views;

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using JalvaTo.Tools;

public partial class D08_MergePreviewDialog : Window
{
    /// <summary>
    /// A list rather than a dictionary, so the caller's order sets both the button order and the
    /// initial page, and duplicate labels are kept.
    /// </summary>
    private readonly List<KeyValuePair<string, string>> _categoryHtmlMap;

    public D08_MergePreviewDialog(List<KeyValuePair<string, string>> categoryHtmlMap)
    {
        this.InitializeComponent();
        this.Owner = Application.Current.MainWindow;
        this.Title = "D08:" + Captions.Default.LBL0162;

        this._categoryHtmlMap = categoryHtmlMap;
        this.BuildCategoryButtons();

        // The loop with break shows only the first entry.
        if (this._categoryHtmlMap.Count > 0)
        {
            foreach (var kv in this._categoryHtmlMap)
            {
                this.ShowCategory(kv.Value);
                break;
            }
        }
    }

    private void BuildCategoryButtons()
    {
        foreach (var kv in this._categoryHtmlMap)
        {
            var btn = new Button
            {
                Content = kv.Key,
                Tag = kv.Value,
                Width = 100,
                Margin = new Thickness(2, 0, 2, 0)
            };
            btn.Click += this.OnNavigate;
            this.CategoryToolBar.Items.Add(btn);
        }
    }

    private void ShowCategory(string htmlPath)
    {
        // A missing file is ignored and the browser stays on whatever it showed before.
        if (File.Exists(htmlPath))
        {
            this.Browser.Navigate(new Uri(htmlPath));
        }
    }

    private void OnNavigate(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn &&
            btn.Tag is string htmlPath)
        {
            this.ShowCategory(htmlPath);
        }
    }
}
