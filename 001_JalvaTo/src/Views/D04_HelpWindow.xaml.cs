/*
 * Shows Markdown help documents for the current language in an embedded browser and can export a
 * whole document category as one PDF. The constructor picks the language's doc folder and clears
 * the temp help folder. It then converts every .md file into a randomly named HTML file, rewriting
 * links between documents through the shared _mdToHtml map, and opens the first page. Toolbar
 * buttons carry file names in their Tag, and ShowHelpFile records _currentFile and marks the
 * matching button bold. PDF export uses _currentFile to pick a category and joins that category's
 * files into one HTML with a cover, a table of contents and in-page anchors.
 */
using System.Diagnostics.CodeAnalysis;

namespace JalvaTo.Views;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Win32;
using JalvaTo.Constants;
using JalvaTo.Services;
using JalvaTo.Services.Common;
using JalvaTo.Tools;

public partial class D04_HelpWindow : Window
{
    private readonly MarkdownConverter _converter = new MarkdownConverter();
    /// <summary>
    /// Maps a bare Markdown file name with extension (for example "X.md") to its GUID-named HTML
    /// file in _tempDir. It is filled only by PreConvertAllDocFiles, so it stays empty when the doc
    /// folder is missing and every ShowHelpFile call then shows the error page.
    /// </summary>
    private readonly Dictionary<string, string> _mdToHtml = new Dictionary<string, string>();
    private readonly string _docDir;
    private readonly string _lang;
    private readonly string _tempDir;
    /// <summary>
    /// File name last passed to ShowHelpFile, even when it failed to load. PDF export and button
    /// bolding both read it.
    /// </summary>
    private string _currentFile = "";

    public D04_HelpWindow(string? initialFile = null)
    {
        this.InitializeComponent();
        this.Owner = Application.Current.MainWindow;

        this._lang = Messages.Localization.CurrentLanguage;
        // For example, language "ja" uses "doc" and "en" uses "doc_en"; when that folder does not
        // exist, the shared "doc" folder is used instead.
        var docDirName = this._lang == "ja" ? "doc" : "doc_" + this._lang;
        this._docDir = Path.Combine(AppContext.BaseDirectory, docDirName);
        if (!Directory.Exists(this._docDir))
            this._docDir = Path.Combine(AppContext.BaseDirectory, "doc");
        this._tempDir = Path.Combine(Path.GetTempPath(), "JalvaTo", "Help");

        // The order matters: the temp folder is wiped before conversion writes into it, the map
        // must exist before ShowHelpFile looks up a name, and the button Tags must be set before
        // UpdateButtonStyles compares them with _currentFile.
        CleanupOldTempFiles();
        PreConvertAllDocFiles();
        SetCaptions();
        SetButtonTags();
        ShowHelpFile(HelpFileNames.GetLocalized(initialFile ?? HelpFileNames.Default));
    }

    private string GetLocalizedFile(string jaName)
    {
        return HelpFileNames.GetLocalized(jaName);
    }

    private void SetButtonTags()
    {
        UserManualButton.Tag = this.GetLocalizedFile(HelpFileNames.Default);
        ArchitectureButton.Tag = this.GetLocalizedFile(HelpFileNames.Architecture);
        ClassSpecButton.Tag = this.GetLocalizedFile(HelpFileNames.ClassSpec);
        ScreenSpecButton.Tag = this.GetLocalizedFile(HelpFileNames.ScreenSpec);
    }

    private static void CleanupOldTempFiles()
    {
        // Static, so it rebuilds the same path as _tempDir; the whole folder is deleted
        // recursively, including pages written by earlier sessions.
        var tempDir = Path.Combine(Path.GetTempPath(), "JalvaTo", "Help");
        if (Directory.Exists(tempDir))
            Directory.Delete(tempDir, true);
    }

    private void PreConvertAllDocFiles()
    {
        if (!Directory.Exists(this._docDir))
        {
            // With no doc folder, nothing is converted and an error page is shown in place of the
            // help page.
            new ErrorService().LogNoStop(
                string.Format(Messages.MSG_DOC_FOLDER_NOT_FOUND_LOG, this._docDir),
                "D04.HelpViewer");
            ShowErrorInBrowser(string.Format(Captions.Default.LBL9044, this._docDir));
            return;
        }

        Directory.CreateDirectory(this._tempDir);
        var allFiles = Directory.GetFiles(this._docDir, "*.md");

        // Step 1: Build md → HTML filename mapping
        foreach (var mdFile in allFiles)
        {
            var fileName = Path.GetFileName(mdFile);
            // Two passes are needed: every name must be in the map before any file is converted,
            // because a link may point to a file that comes later in the list.
            var htmlFileName = Guid.NewGuid() + ".html";
            this._mdToHtml[fileName] = htmlFileName;
        }

        // Step 2: Convert each MD to HTML with cross-file link replacement
        foreach (var mdFile in allFiles)
        {
            var fileName = Path.GetFileName(mdFile);
            var md = File.ReadAllText(mdFile, Encoding.UTF8);
            // Matches "](name.md)", where the group is everything before ".md" that contains no
            // ")". For example, "[x](画面仕様書.md)" becomes "](<guid>.html)". A target that is not a
            // bare file name in the doc folder, such as "sub/a.md", is not a map key and is left
            // unchanged.
            var mdWithHtmlLinks = Regex.Replace(md, @"\]\(([^)]+)\.md\)",
                match =>
                {
                    var refFile = match.Groups[1].Value + ".md";
                    return this._mdToHtml.TryGetValue(refFile, out var htmlFile)
                        ? "](" + htmlFile + ")"
                        : match.Value;
                }
            );

            // The export path passes null here in place of _docDir; both paths pass the same 1200.
            var html = this._converter.Convert(mdWithHtmlLinks, this._docDir, 1200);
            var tempPath = Path.Combine(this._tempDir, this._mdToHtml[fileName]);
            File.WriteAllText(tempPath, html, Encoding.UTF8);
        }
    }

    private void SetCaptions()
    {
        this.Title = "D04:" + Captions.Default.LBL9014;
        this.UserManualButton.Content = Captions.Default.LBL9015;
        this.ArchitectureButton.Content = Captions.Default.LBL9016;
        this.ClassSpecButton.Content = Captions.Default.LBL9017;
        this.ScreenSpecButton.Content = Captions.Default.LBL9018;
        this.PdfExportButton.Content = Captions.Default.LBL9046;
    }

    private void ShowHelpFile(string fileName)
    {
        this._currentFile = fileName;

        // The name must match a map key exactly, including ".md", because the keys come from
        // Path.GetFileName.
        if (this._mdToHtml.TryGetValue(fileName, out var htmlFileName))
        {
            var htmlPath = Path.Combine(this._tempDir, htmlFileName);
            if (File.Exists(htmlPath))
            {
                this.Browser.Navigate(new Uri(htmlPath));
                this.UpdateButtonStyles();
                return;
            }
            else
            {
                new ErrorService().LogNoStop(
                    string.Format(Messages.MSG_HTML_TEMP_NOT_FOUND_LOG, htmlPath),
                    "D04.HelpViewer");
            }
        }
        else
        {
            new ErrorService().LogNoStop(string.Format(Messages.MSG_HELP_FILE_NOT_FOUND_LOG, fileName),
                "D04.HelpViewer");
        }

        // Reached both when the name is unknown and when its HTML file has disappeared from the
        // temp folder; in either case the button styles still follow _currentFile.
        this.ShowErrorInBrowser(string.Format(Captions.Default.LBL9045, fileName));
        this.UpdateButtonStyles();
    }

    private void ShowErrorInBrowser(string message)
    {
        // Both the title and the message are HTML-encoded because NavigateToString renders the
        // string as raw HTML.
        var escaped = System.Net.WebUtility.HtmlEncode(Captions.Default.LBL0006);
        var html =
            $"<html><head><meta charset='utf-8'/></head><body style='font-family:sans-serif;padding:2em;color:#666;'>" +
            $"<h2>{escaped}</h2><p>{System.Net.WebUtility.HtmlEncode(message)}</p></body></html>";
        this.Browser.NavigateToString(html);
    }

    private void OnNavigate(object sender, RoutedEventArgs e)
    {
        // Only the buttons whose Tag was set by SetButtonTags carry a file name.
        if (sender is Button btn &&
            btn.Tag is string fileName)
        {
            this.ShowHelpFile(fileName);
        }
    }

    private void OnBrowserNavigating(object? sender, NavigatingCancelEventArgs e)
    {
        // Cancelling keeps the browser on the current page while the image opens in a separate
        // preview.
        if (ImagePreviewService.IsPreviewableImage(e.Uri))
        {
            e.Cancel = true;
            ImagePreviewService.Show(this, e.Uri.LocalPath);
        }
    }

    private void UpdateButtonStyles()
    {
        // This relies on the window's Content being a DockPanel whose first child is the ToolBar;
        // any other layout makes the cast throw. Only buttons with a string Tag are restyled.
        var toolBar = (ToolBar)((DockPanel)this.Content).Children[0];
        foreach (var item in toolBar.Items)
        {
            if (item is Button btn &&
                btn.Tag is string fileName)
            {
                btn.FontWeight = (fileName == this._currentFile)
                    ? FontWeights.Bold
                    : FontWeights.Normal;
            }
        }
    }

    /// <summary>
    /// Returns the first known Japanese or Chinese category prefix the name starts with. An empty
    /// result makes export cover only the current file.
    /// </summary>
    private static string GetDocCategoryPrefix(string fileName)
    {
        if (fileName.StartsWith("使用説明書")) return "使用説明書";
        if (fileName.StartsWith("画面仕様書")) return "画面仕様書";
        if (fileName.StartsWith("クラス仕様書")) return "クラス仕様書";
        if (fileName.StartsWith("アーキテクチャ構成")) return "アーキテクチャ構成";
        if (fileName.StartsWith("用户手册")) return "用户手册";
        if (fileName.StartsWith("画面规格书")) return "画面规格书";
        if (fileName.StartsWith("类规范")) return "类规范";
        if (fileName.StartsWith("架构组成")) return "架构组成";
        return "";
    }

    private async void OnExportPdf(object sender, RoutedEventArgs e)
    {
        // Nothing can be exported before any page has been requested.
        if (string.IsNullOrEmpty(this._currentFile)) return;

        var category = GetDocCategoryPrefix(this._currentFile);
        // For example, "画面仕様書_D04.md" gives the category "画面仕様書" as the label, while an unknown
        // "readme.md" gives an empty category and the label "readme".
        var coverLabel = string.IsNullOrEmpty(category) ? Path.GetFileNameWithoutExtension(this._currentFile) : category;
        // Gives "JalvaTo_<label>_yyyyMMdd", for example with the category name as the label.
        var defaultFileName = $"JalvaTo_{coverLabel}_{DateTime.Now:yyyyMMdd}";

        var dialog = new SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName = defaultFileName + ".pdf"
        };

        // ShowDialog returns bool?, and both false and null mean the user cancelled.
        if (dialog.ShowDialog() != true) return;

        // The finally block restores the cursor even when building the HTML or converting it
        // throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var combinedHtml = this.BuildCategoryDocumentsHtml(category, coverLabel);
            // This is a separate folder from the help temp folder, so CleanupOldTempFiles does not
            // touch it; document.html is overwritten on each export.
            var combinedTempDir = Path.Combine(Path.GetTempPath(), "JalvaTo", "HelpPdf");
            Directory.CreateDirectory(combinedTempDir);
            var htmlPath = Path.Combine(combinedTempDir, "document.html");
            File.WriteAllText(htmlPath, combinedHtml, Encoding.UTF8);

            await PdfExportService.ConvertHtmlToPdfAsync(htmlPath, dialog.FileName, (DockPanel)this.Content);

            MessageBox.Show(
                string.Format(Messages.MSG_PDF_EXPORTED, dialog.FileName),
                Captions.Default.LBL0002,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// The sort keys put the category's own file first ("00"), then M-numbered files ("01_nnn"),
    /// then D-numbered files ("02_nnn"), then everything else ("03_" + rest). For example, with
    /// category "画面仕様書", "画面仕様書_D7_x" becomes "02_007" and sorts before "画面仕様書_D10_y" ("02_010")
    /// because of the padding. Files with equal keys keep their input order because OrderBy is
    /// stable.
    /// </summary>
    private static IEnumerable<string> SortDocFiles(IEnumerable<string> files, string category)
    {
        static string GetSortKey(string file, string category)
        {
            var nameWithoutExt = Path.GetFileNameWithoutExtension(file);
            if (nameWithoutExt == category) return "00";
            // Skips the category and one separator character; the "category*.md" pattern
            // guarantees the name starts with the category.
            var rest = nameWithoutExt.Substring(category.Length + 1);
            var m = Regex.Match(rest, @"^([MD])(\d+)");
            if (m.Success)
            {
                var prefix = m.Groups[1].Value == "M" ? "01" : "02";
                return prefix + "_" + m.Groups[2].Value.PadLeft(3, '0');
            }
            return "03_" + rest;
        }
        return files.OrderBy(f => GetSortKey(f, category));
    }
    [SuppressMessage("Style", "MA0051:メソッドが長すぎます", Justification = "<保留中>")]
    private string BuildCategoryDocumentsHtml(string category, string coverLabel)
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var version = asm.GetName().Version;
        // Empty when the assembly has no version, leaving only the date on the cover.
        var versionStr = version is not null ? $"v{version}" : "";
        var dateStr = DateTime.Now.ToString("yyyy/MM/dd");

        List<string> mdFiles;
        // Without a category, only the current file is used; if that file is gone, the result has
        // a cover and an empty table of contents.
        if (string.IsNullOrEmpty(category))
        {
            var singleFile = Path.Combine(this._docDir, this._currentFile);
            mdFiles = File.Exists(singleFile) ? [singleFile] : [];
        }
        else
        {
            var filePattern = category + "*.md";
            mdFiles = SortDocFiles(Directory.GetFiles(this._docDir, filePattern), category).ToList();
        }
        var tocEntries = new List<(string Title, string Anchor)>();
        var sb = new StringBuilder();

        // Every anchor is created before any file is converted, so links to later sections
        // resolve. Keys are base names compared without regard to case, and the "s" prefix makes
        // each id start with a letter instead of a hex digit.
        var anchorMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mdFile in mdFiles)
        {
            var name = Path.GetFileNameWithoutExtension(mdFile);
            anchorMap[name] = "s" + Guid.NewGuid().ToString("N");
        }

        foreach (var mdFile in mdFiles)
        {
            var md = File.ReadAllText(mdFile, Encoding.UTF8);
            var mdTitle = ExtractTitle(md) ?? Path.GetFileNameWithoutExtension(mdFile);
            var mdBaseName = Path.GetFileNameWithoutExtension(mdFile);

            var anchor = anchorMap[mdBaseName];
            var tocTitle = FormatTocEntry(mdBaseName, category, mdTitle);

            // Links between files of the same category become in-page "#anchor" jumps, while links
            // to other categories keep their .md form.
            var mdWithAnchorLinks = Regex.Replace(md, @"\]\(([^)]+)\.md\)",
                match =>
                {
                    var refName = match.Groups[1].Value;
                    return anchorMap.TryGetValue(refName, out var refAnchor)
                        ? "](#" + refAnchor + ")"
                        : match.Value;
                }
            );
            var dummyHtml = this._converter.Convert(mdWithAnchorLinks, null, 1200);
            // Only each document's body is kept, so its own head is dropped and the shared
            // stylesheet below applies to every section.
            var bodyContent = ExtractBodyContent(dummyHtml);

            tocEntries.Add((tocTitle, anchor));

            sb.AppendLine($"<div id=\"{anchor}\">");
            sb.AppendLine(bodyContent);
            sb.AppendLine("</div>");
            // A page break follows every section, including the last one.
            sb.AppendLine("<div style=\"page-break-after:always;\"></div>");
        }

        var tocHtml = new StringBuilder();
        tocHtml.AppendLine($"<h1>{System.Net.WebUtility.HtmlEncode(Captions.Default.LBL9048)}</h1>");
        tocHtml.AppendLine("<ol style=\"column-count:2;column-gap:32px;\">");
        foreach (var (title, anchor) in tocEntries)
        {
            var safeTitle = System.Net.WebUtility.HtmlEncode(title);
            tocHtml.AppendLine($"    <li style=\"margin-bottom:6px;\"><a href=\"#{anchor}\">{safeTitle}</a></li>");
        }
        tocHtml.AppendLine("</ol>");

        // The cover label and the TOC titles are HTML-encoded; versionStr and dateStr are inserted
        // as they are.
        var safeCoverLabel = System.Net.WebUtility.HtmlEncode("JalvaTo " + coverLabel);

        // In this interpolated verbatim string, "{{" and "}}" produce literal CSS braces and
        // doubled quotes produce one quote.
        return $@"<!DOCTYPE html>
<html lang=""ja"">
<head>
<meta charset=""utf-8"">
<style>
    body {{ font-family: 'Segoe UI', Meiryo, sans-serif; font-size: 14px; line-height: 1.6; max-width: 960px; margin: 20px auto; padding: 0 20px; color: #333; }}
    h1 {{ font-size: 24px; border-bottom: 2px solid #2c6fbb; padding-bottom: 8px; margin-top: 32px; }}
    h2 {{ font-size: 20px; border-bottom: 1px solid #ddd; padding-bottom: 4px; margin-top: 28px; }}
    h3 {{ font-size: 17px; margin-top: 24px; }}
    h4 {{ font-size: 15px; margin-top: 20px; }}
    pre {{ background: #f5f5f5; border: 1px solid #ddd; border-radius: 4px; padding: 12px; overflow-x: auto; font-size: 13px; }}
    code {{ background: #f0f0f0; padding: 2px 6px; border-radius: 3px; font-size: 13px; }}
    pre code {{ background: transparent; padding: 0; }}
    table {{ border-collapse: collapse; width: 100%; margin: 16px 0; }}
    th, td {{ border: 1px solid #ddd; padding: 8px 12px; text-align: left; }}
    th {{ background: #f0f4f8; font-weight: 600; }}
    blockquote {{ border-left: 4px solid #2c6fbb; margin: 16px 0; padding: 8px 16px; background: #f8f9fa; }}
    img {{ max-width: 100%; }}
    a {{ color: #2c6fbb; text-decoration: none; }}
    a:hover {{ text-decoration: underline; }}
    dl.yaml-frontmatter {{ background: #f8f9fa; border: 1px solid #ddd; border-radius: 4px; padding: 12px 16px; margin-bottom: 24px; display: grid; grid-template-columns: auto 1fr; gap: 4px 12px; }}
    dl.yaml-frontmatter dt {{ font-weight: 600; color: #2c6fbb; white-space: nowrap; }}
    dl.yaml-frontmatter dd {{ margin: 0; }}
    @page {{ @bottom-center {{ content: counter(page); font-size: 10px; color: #999; }} }}
</style>
</head>
<body>
<div style=""text-align:center;padding-top:200px;"">
    <h1 style=""font-size:36px;border:none;"">{safeCoverLabel}</h1>
    <p style=""font-size:14px;color:#999;margin-top:40px;"">{versionStr} / {dateStr}</p>
</div>
<div style=""page-break-after:always;""></div>
{tocHtml}
<div style=""page-break-after:always;""></div>
{sb}
</body>
</html>";
    }

    /// <summary>
    /// Returns the text of the first level-1 heading. For example, "  # Intro \r" gives "Intro",
    /// with the trim removing the trailing \r of CRLF files. "## X" does not match because its
    /// second character is not a space. Returns null when no such heading exists.
    /// </summary>
    private static string? ExtractTitle(string markdown)
    {
        foreach (var line in markdown.Split('\n'))
        {
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("# "))
                return trimmed[2..].Trim();
        }
        return null;
    }

    /// <summary>
    /// The category's own file uses its heading as the title. Otherwise the text after the category
    /// and one separator is used: "画面仕様書_D04_Help" gives "D04: Help", and a rest that does not
    /// match the pattern is shown as rest + " " + category.
    /// </summary>
    private static string FormatTocEntry(string fileName, string category, string mdTitle)
    {
        if (fileName == category)
            return mdTitle;

        var rest = fileName[(category.Length + 1)..];
        var m = Regex.Match(rest, @"^([MD]\d+)[_ ](.+)$");
        if (m.Success)
            return m.Groups[1].Value + ": " + m.Groups[2].Value;

        return rest + " " + category;
    }

    /// <summary>
    /// Searches only for the literal "&lt;body&gt;" without attributes, ignoring case. If that tag
    /// is not found, or "&lt;/body&gt;" does not come after it, the whole input is returned.
    /// </summary>
    private static string ExtractBodyContent(string fullHtml)
    {
        var bodyStart = fullHtml.IndexOf("<body>", StringComparison.OrdinalIgnoreCase);
        var bodyEnd = fullHtml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        if (bodyStart >= 0 && bodyEnd > bodyStart)
        {
            var contentStart = bodyStart + "<body>".Length;
            return fullHtml[contentStart..bodyEnd].Trim();
        }
        return fullHtml;
    }
}
