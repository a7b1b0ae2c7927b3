/*
 * Asks for a worker code, prefilled with the current value, focused and fully selected. The caller
 * supplies the prompt text. OK refuses blank input with an information message and keeps the
 * dialog open. Otherwise it stores the trimmed text in AuthorCode and closes with a true result.
 */
using System.Windows;
using JalvaTo.Tools;

namespace JalvaTo.Views
{
    /// <summary>
    /// 作業者変更ダイアログ
    /// </summary>
    public partial class D14_TimelineAuthorChangeDialog : Window
    {
        /// <summary>
        /// 作業者コード
        /// </summary>
        public string AuthorCode { get; private set; }

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="currentAuthor">現在の作業者</param>
        /// <param name="prompt">プロンプト文言</param>
        public D14_TimelineAuthorChangeDialog(string currentAuthor, string prompt)
        {
            InitializeComponent();

            // A null current author is shown as an empty box.
            AuthorTextBox.Text = currentAuthor ?? "";
            AuthorTextBox.Focus();
            AuthorTextBox.SelectAll();

            Owner = Application.Current.MainWindow;
            Title = "D14:" + Captions.Default.LBL9033;
            PromptTextBlock.Text = prompt;
        }

        /// <summary>
        /// OKボタンクリック
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var text = AuthorTextBox.Text.Trim();
            // Example: an entry of "  " trims to "", shows the message and returns without setting
            // DialogResult, so the dialog stays open and AuthorCode stays null.
            if (string.IsNullOrEmpty(text))
            {
                MessageBox.Show(Messages.MSG_SELECT_AUTHOR, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Only a non-empty trimmed code reaches here, so AuthorCode is never blank after a
            // true result.
            AuthorCode = text;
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
