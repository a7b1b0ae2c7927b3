/*
 * Prompts for a file name. The box is prefilled with the current name, focused and fully selected,
 * so typing replaces it. OK stores the trimmed text in FileName and closes with a true result.
 * There is no validation, so a blank entry is accepted as an empty string.
 */
using System.Windows;
using JalvaTo.Tools;

namespace JalvaTo.Views
{
    /// <summary>
    /// 名称変更ダイアログ
    /// </summary>
    public partial class D10_FileRenameDialog : Window
    {
        /// <summary>
        /// 選択されたファイル名
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="currentFileName">現在のファイル名</param>
        /// <param name="title">ウインドウタイトル</param>
        /// <param name="promptLabel">プロンプトラベル名</param>
        public D10_FileRenameDialog(string currentFileName, string title = null, string promptLabel = null)
        {
            InitializeComponent();

            FileNameTextBox.Text = currentFileName;
            FileNameTextBox.Focus();
            FileNameTextBox.SelectAll();
            // ?? binds more loosely than +, so a null title becomes "D10:" plus the caption, while
            // a supplied title is used as is with no prefix.
            Title = title ?? "D10:" + Captions.Default.LBL9030;
            PromptTextBlock.Text = promptLabel ?? Captions.Default.LBL9030;
        }

        /// <summary>
        /// OKボタンクリック
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Only outer spaces are removed, so "  a.txt " becomes "a.txt" and an all-blank entry
            // becomes "".
            FileName = FileNameTextBox.Text.Trim();
            DialogResult = true;
        }

        /// <summary>
        /// Cancelボタンクリック
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
