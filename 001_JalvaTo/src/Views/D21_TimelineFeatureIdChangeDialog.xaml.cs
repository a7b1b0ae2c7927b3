/*
 * Asks for a new feature ID for a timeline, prefilled with the current value, and exposes the
 * accepted text through FeatureIdCode. OK trims the input and rejects any value that contains an
 * underscore, showing an inline error and keeping the dialog open.
 */
using System.Windows;

namespace JalvaTo.Views
{
    /// <summary>
    /// タイムラインの案件IDを変更するダイアログ
    /// </summary>
    public partial class D21_TimelineFeatureIdChangeDialog : Window
    {
        /// <summary>確定された案件ID。キャンセル時はnull。</summary>
        public string? FeatureIdCode { get; private set; }

        public D21_TimelineFeatureIdChangeDialog(string? currentFeatureId, string prompt)
        {
            InitializeComponent();

            FeatureIdTextBox.Text = currentFeatureId ?? "";
            FeatureIdTextBox.Focus();
            // Selecting the prefilled text lets typing replace it at once; a null ID starts empty.
            FeatureIdTextBox.SelectAll();

            Owner = Application.Current.MainWindow;
            Title = "D21:" + JalvaTo.Tools.Captions.Default.LBL9077;
            PromptTextBlock.Text = prompt;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var value = FeatureIdTextBox.Text.Trim();
            // For example, " ab_c " is rejected, while an input that is empty after trimming is
            // accepted as "".
            if (value.Contains('_'))
            {
                ErrorTextBlock.Text = JalvaTo.Tools.Messages.MSG_INVALID_FEATUREID;
                ErrorTextBlock.Visibility = Visibility.Visible;
                return;
            }

            FeatureIdCode = value;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
