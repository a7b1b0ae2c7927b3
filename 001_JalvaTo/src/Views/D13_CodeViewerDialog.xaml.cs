/*
 * Displays one source file as HTML. The file is converted through MarkdownConverter, written to a
 * fixed temp file and loaded into the browser control. A missing file only changes the title and
 * leaves the browser empty. As in the skill viewer, link navigation to previewable images is
 * cancelled and opened in an image preview instead.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Navigation;
using JalvaTo.Services;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using Captions = JalvaTo.Tools.Captions;

namespace JalvaTo.Views
{
    /// <summary>
    /// ソースコードビューアーダイアログ
    /// </summary>
    public partial class D13_CodeViewerDialog : Window
    {
        /// <summary>
        /// マークダウン変換
        /// </summary>
        private readonly MarkdownConverter _converter = new MarkdownConverter();

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="codeFilePath">ファイルパス</param>
        public D13_CodeViewerDialog(string codeFilePath)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            Title = "D13:" + Captions.Default.LBL9032;

            if (File.Exists(codeFilePath))
            {
                // プログラムソースをマークダウン化して表示(マークダウン変換)
                var html = _converter.ConvertFile(codeFilePath, 1200);

                // マークダウン化したファイルを一時保存
                var tempDir = Path.Combine(Path.GetTempPath(), "JalvaTo", "CodeViewer");
                // CreateDirectory does nothing if the folder already exists, so repeated opens
                // reuse it.
                Directory.CreateDirectory(tempDir);
                // The name is fixed, so each opened code file overwrites the HTML written for the
                // previous one.
                var tempFileName = "Code.html";
                var tempFile = Path.Combine(tempDir, tempFileName);
                File.WriteAllText(tempFile, html, Encoding.UTF8);

                // ブラウザコントロールで保存したマークダウンを表示
                Browser.Navigate(new Uri(tempFile));
            }
            else
            {
                // The not-found message names the requested path, and no page is loaded.
                Title = "D13:" + Captions.Default.LBL9032 + " - " + string.Format(Messages.MSG_FILE_NOT_FOUND, codeFilePath);
            }
        }

        /// <summary>
        /// ブラウザの画像クリック処理
        /// </summary>
        private void OnBrowserNavigating(object sender, NavigatingCancelEventArgs e)
        {
            // Cancelling keeps the code page displayed and shows the clicked image from its local
            // path.
            if (ImagePreviewService.IsPreviewableImage(e.Uri))
            {
                e.Cancel = true;
                ImagePreviewService.Show(this, e.Uri.LocalPath);
            }
        }
    }
}
