/*
 * Asks which message kinds to include in a conversation export. On OK it passes the JSON path,
 * export folder and report name given to the constructor, plus two checkbox flags, to
 * SessionExportHelper.GenerateConversationMarkdown, then closes with true. Cancel closes with
 * false and exports nothing.
 */
namespace JalvaTo.Views
{
    using System.Windows;
    using JalvaTo.Tools;

    public partial class D16_ConversationOutputDialog : Window
    {
        private readonly string _jsonPath;
        private readonly string _exportDir;
        private readonly string _reportName;

        public D16_ConversationOutputDialog(string jsonPath, string exportDir, string reportName)
        {
            InitializeComponent();
            _jsonPath = jsonPath;
            _exportDir = exportDir;
            _reportName = reportName;

            Owner = Application.Current.MainWindow;
            Title = $"D16:{Tools.Captions.Default.LBL9040}";
            DescriptionTextBlock.Text = Messages.Localization.GetString("MSG232");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // An unchecked or indeterminate (null) box counts as false.
            bool includeAssistant = IncludeAssistantCheckBox.IsChecked ?? false;
            bool includeTools = IncludeToolCheckBox.IsChecked ?? false;

            // The tools flag is passed before the assistant flag. DialogResult is set only after
            // this call returns, so the dialog stays open if it throws.
            SessionExportHelper.GenerateConversationMarkdown(
                _jsonPath, _exportDir, _reportName,
                includeTools, includeAssistant);

            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
