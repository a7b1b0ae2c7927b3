/*
 * Hosts a timeline-input dialog bound to a view model supplied by the caller. OK runs Validate and
 * shows one of two warnings on failure. On success it calls Confirm before closing with true, and
 * the template button opens the selected template file with the shell.
 */
using System.Diagnostics;
using System.Windows;
using JalvaTo.ViewModels;

namespace JalvaTo.Views
{
    public partial class D02_TimelineInputDialog : Window
    {
        private readonly D02_TimelineInputViewModel _vm;

        public D02_TimelineInputDialog(D02_TimelineInputViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = _vm;
            Owner = Application.Current.MainWindow;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            if (!_vm.Validate())
            {
                // A feature ID entered without a Tanto value gets its own message. Every other
                // validation failure gets the generic required-fields message.
                if (!string.IsNullOrWhiteSpace(_vm.FeatureId) && string.IsNullOrWhiteSpace(_vm.Tanto))
                {
                    MessageBox.Show(Tools.Messages.MSG_REQUIRED_FEATURE_TANTO, Tools.Captions.Default.LBL0005,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                MessageBox.Show(Tools.Messages.MSG_REQUIRED_TIMELINE_FIELDS, Tools.Captions.Default.LBL0005,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Confirm runs only after validation passes and before the window closes.
            _vm.Confirm();
            DialogResult = true;
        }

        private void CancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

        private void OpenTemplateClick(object sender, RoutedEventArgs e)
        {
            var path = _vm.GetSelectedTemplatePath();
            // A null path does nothing. UseShellExecute opens the file with its associated
            // application.
            if (path != null)
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
