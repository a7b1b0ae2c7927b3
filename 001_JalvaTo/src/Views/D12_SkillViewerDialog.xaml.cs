/*
 * Shows a set of markdown skill or agent files, one at a time, in a browser control. The
 * constructor deletes and recreates a fixed temp folder, converts each existing file to HTML under
 * a GUID name and records file name to HTML name in _mdToHtml. It then adds one toolbar button per
 * entry and shows the first file. Each button carries its file name in Tag. ShowFile updates
 * _currentFile, navigates to the temp HTML and bolds the matching button, or renders an inline
 * error page. PDF export reuses the temp HTML of the file currently shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using JalvaTo.Services;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using Captions = JalvaTo.Tools.Captions;

namespace JalvaTo.Views
{
    /// <summary>
    /// スキル/エージェント閲覧ダイアログ
    /// </summary>
    public partial class D12_SkillViewerDialog : Window
    {
        /// <summary>
        /// マークダウン変換
        /// </summary>
        private readonly MarkdownConverter _converter = new MarkdownConverter();

        /// <summary>
        /// スキルファイルディレクトリ
        /// </summary>
        private readonly string _skillDir;

        /// <summary>
        /// テンポラリディレクトリ
        /// </summary>
        private readonly string _tempDir;

        /// <summary>
        /// MDファイル名 → HTMLファイル名 マッピング
        /// </summary>
        private readonly Dictionary<string, string> _mdToHtml = new Dictionary<string, string>();

        /// <summary>
        /// 現在のファイル名
        /// </summary>
        private string _currentFile = "";

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="filePaths">ファイルパス</param>
        /// <param name="subName">サブ名</param>
        public D12_SkillViewerDialog(IReadOnlyList<string> filePaths, string subName = null)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            // A null subName falls back to the LBL9024 caption inside the brackets.
            Title = $"D12:{Captions.Default.LBL9052}[{subName ?? Captions.Default.LBL9024}]";

            // An empty list, or a first path whose directory is null (such as a drive root), gives
            // "".
            _skillDir = filePaths.Count > 0 ? Path.GetDirectoryName(filePaths[0]) ?? "" : "";
            _tempDir = Path.Combine(Path.GetTempPath(), "JalvaTo", "SkillViewer");
            // Deleting the old folder before recreating it means only HTML written by this
            // instance remains under the fixed path.
            CleanupOldTempFiles();
            Directory.CreateDirectory(_tempDir);

            PreConvertAllFiles(filePaths);
            SetCaptions();
            CreateNavigationButtons();

            // Keys.First() takes the first entry the dictionary enumerates as the initial page.
            if (_mdToHtml.Count > 0)
            {
                // 最初のファイルを表示
                var firstFileName = _mdToHtml.Keys.First();
                ShowFile(firstFileName);
            }
            else
            {
                // When no input path exists, the title gets the not-found message for the first
                // path ("" for an empty list), and the browser stays blank.
                Title = Title + " - " + string.Format(Messages.MSG_FILE_NOT_FOUND, filePaths.FirstOrDefault() ?? "");
            }
        }

        /// <summary>
        /// コンストラクター（単一ファイル）
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        public D12_SkillViewerDialog(string filePath, string subName = null) : this(new[] { filePath }, subName)
        {
        }

        /// <summary>
        /// 古いテンポラリディレクトリの削除
        /// </summary>
        private static void CleanupOldTempFiles()
        {
            string oldTempDir = Path.Combine(Path.GetTempPath(), "JalvaTo", "SkillViewer");
            if (Directory.Exists(oldTempDir))
            {
                // The delete is recursive. An exception here, such as one from a file still held
                // open, is not caught and propagates out of the constructor.
                Directory.Delete(oldTempDir, true);
            }
        }

        /// <summary>
        /// キャプション設定
        /// </summary>
        private void SetCaptions()
        {
            PdfExportButton.Content = Captions.Default.LBL9046;
        }

        /// <summary>
        /// 全ファイル事前変換
        /// </summary>
        /// <param name="filePaths">ファイルパス</param>
        private void PreConvertAllFiles(IReadOnlyList<string> filePaths)
        {
            // HTMLファイル名のマッピング作成
            foreach (var filePath in filePaths)
            {
                // Missing paths are skipped silently, so they get neither a mapping nor a button.
                if (!File.Exists(filePath)) continue;

                var fileName = Path.GetFileName(filePath);
                // GUID names keep every HTML file name unique, whatever characters the source name
                // contains.
                var htmlName = Guid.NewGuid().ToString() + ".html";
                // Keys are bare file names. So a/SKILL.md and b/SKILL.md share one key and one
                // button, and the second loop writes both to the same HTML file, so the later
                // content wins.
                _mdToHtml[fileName] = htmlName;
            }

            // 各ファイルを変換
            foreach (var filePath in filePaths)
            {
                // This pass runs only after every mapping exists. It writes each converted page
                // into _tempDir as UTF-8.
                if (!File.Exists(filePath)) continue;

                var fileName = Path.GetFileName(filePath);
                var html = _converter.ConvertFile(filePath);
                var htmlPath = Path.Combine(_tempDir, _mdToHtml[fileName]);
                File.WriteAllText(htmlPath, html, Encoding.UTF8);
            }
        }

        /// <summary>
        /// ツールバーにナビゲーションボタンを作成
        /// </summary>
        private void CreateNavigationButtons()
        {
            // The casts assume the window's Content is a DockPanel whose first child is the
            // ToolBar. Any other layout throws InvalidCastException.
            var toolbar = (ToolBar)((DockPanel)Content).Children[0];

            // ナビゲーションボタンを追加（挿入位置0から）
            int insertIndex = 0;
            foreach (var kvp in _mdToHtml)
            {
                var fileName = kvp.Key;
                var btn = new Button
                {
                    Content = fileName,
                    Tag = fileName,
                    ToolTip = Captions.Default.LBL0619,
                    Width = 100
                };
                btn.Click += OnNavigate;
                // Increasing insert indexes keep the buttons in dictionary order, ahead of the
                // toolbar's existing items. The separator then goes between the buttons and those
                // items.
                toolbar.Items.Insert(insertIndex, btn);
                insertIndex++;
            }

            // セパレーター追加
            if (_mdToHtml.Count > 0)
            {
                toolbar.Items.Insert(insertIndex, new Separator());
            }
        }

        /// <summary>
        /// ファイル表示
        /// </summary>
        private void ShowFile(string fileName)
        {
            // _currentFile is set before any check, so UpdateButtonStyles bolds this name whether
            // the page loads or the error page is shown.
            _currentFile = fileName;

            if (_mdToHtml.TryGetValue(fileName, out var htmlName))
            {
                var htmlPath = Path.Combine(_tempDir, htmlName);
                if (File.Exists(htmlPath))
                {
                    Browser.Navigate(new Uri(htmlPath));
                    UpdateButtonStyles();
                    return;
                }
                // A mapped HTML file missing from disk is logged without stopping, then falls
                // through to the error page.
                new ErrorService().LogNoStop(string.Format(Messages.MSG_HTML_TEMP_NOT_FOUND_LOG, htmlPath), "D12.SkillViewer");
            }
            else
            {
                new ErrorService().LogNoStop(string.Format(Messages.MSG_HELP_FILE_NOT_FOUND_LOG, fileName), "D12.SkillViewer");
            }

            // ファイルが見つからない場合はエラーメッセージをHTMLで返す
            ShowErrorInBrowser(string.Format(Captions.Default.LBL9045, fileName));
            // Styles are refreshed on the error path too, so the bold button always follows the
            // last request.
            UpdateButtonStyles();
        }

        /// <summary>
        /// ボタンスタイル更新（表示中ファイルを太字で区別）
        /// </summary>
        private void UpdateButtonStyles()
        {
            var toolbar = (ToolBar)((DockPanel)Content).Children[0];
            foreach (var item in toolbar.Items)
            {
                if (item is Button btn && btn.Tag is string fileName)
                {
                    // Buttons without a string Tag are skipped. Among the rest, only the one whose
                    // Tag equals _currentFile is bold.
                    btn.FontWeight = fileName == _currentFile ? FontWeights.Bold : FontWeights.Normal;
                }
            }
        }

        /// <summary>
        /// エラーメッセージをブラウザに表示
        /// </summary>
        private void ShowErrorInBrowser(string message)
        {
            // The heading and the message are both HTML-encoded, so a file name containing < or &
            // appears literally instead of being parsed as markup.
            var encodedHeading = WebUtility.HtmlEncode(Captions.Default.LBL0006);
            var html = $"<html><head><meta charset='utf-8'/></head><body style='font-family:sans-serif;padding:2em;color:#666;'>" +
                       $"<h2>{encodedHeading}</h2><p>{WebUtility.HtmlEncode(message)}</p></body></html>";
            Browser.NavigateToString(html);
        }

        /// <summary>
        /// ナビゲーションボタンクリック
        /// </summary>
        private void OnNavigate(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string fileName)
            {
                ShowFile(fileName);
            }
        }

        /// <summary>
        /// ブラウザの画像クリック処理
        /// </summary>
        private void OnBrowserNavigating(object sender, NavigatingCancelEventArgs e)
        {
            // Cancelling keeps the current page in place and opens the image by its local file
            // path in a preview instead.
            if (ImagePreviewService.IsPreviewableImage(e.Uri))
            {
                e.Cancel = true;
                ImagePreviewService.Show(this, e.Uri.LocalPath);
            }
        }

        /// <summary>
        /// PDF出力ボタンクリック
        /// </summary>
        private async void OnExportPdf(object sender, RoutedEventArgs e)
        {
            // Nothing has been shown yet, so there is nothing to export.
            if (string.IsNullOrEmpty(_currentFile)) return;

            // Example: a current file "SKILL.md" suggests "SKILL.pdf".
            var defaultFileName = Path.GetFileNameWithoutExtension(_currentFile) + ".pdf";
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                FileName = defaultFileName,
            };

            if (dialog.ShowDialog() != true) return;

            // The PDF is produced from the already generated temp HTML of the current file, not
            // from the source markdown.
            var htmlPath = Path.Combine(_tempDir, _mdToHtml[_currentFile]);

            // The wait cursor is restored in finally even if conversion throws. The success
            // message appears only after the await completes.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                await PdfExportService.ConvertHtmlToPdfAsync(htmlPath, dialog.FileName, (DockPanel)Content);
                MessageBox.Show(string.Format(Messages.MSG_PDF_EXPORTED, dialog.FileName), Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
    }
}
