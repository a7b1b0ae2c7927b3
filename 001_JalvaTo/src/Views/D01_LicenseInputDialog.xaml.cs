/*
 * Shows a dialog for entering a license key, filled in with any key already stored at
 * LicenseCheckService.LicenseFilePath. On OK, blank input is rejected and the key is checked with
 * ValidateKey. The file is written only when the key is valid, and the dialog closes with true
 * only after that save succeeds.
 */
using System;
using System.IO;
using System.Windows;
using JalvaTo.Services.Common;
using JalvaTo.Tools;

namespace JalvaTo.Views
{
    public partial class D01_LicenseInputDialog : Window
    {
        public D01_LicenseInputDialog()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            SetCaptions();

            // 既存ライセンスキーがあれば表示
            if (File.Exists(LicenseCheckService.LicenseFilePath))
            {
                // Trimming keeps a trailing newline in the stored file out of the text box.
                var key = File.ReadAllText(LicenseCheckService.LicenseFilePath).Trim();
                LicenseKeyBox.Text = key;
            }
        }

        /// <summary>
        /// ウィンドウ及びウィジットのタイトル文言を国際化対応する
        /// </summary>
        private void SetCaptions()
        {
            Title = "D01" + ":" + Captions.Default.LBL9000;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            // Null text is treated as empty, so blank or whitespace-only input reaches the
            // required-key warning below.
            var key = LicenseKeyBox.Text?.Trim() ?? "";

            if (string.IsNullOrEmpty(key))
            {
                MessageBox.Show(Messages.MSG_REQUIRED_LICENSE_KEY, Captions.Default.LBL0005,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                LicenseKeyBox.Focus();
                return;
            }

            // The returned reason is inserted into the error message through string.Format.
            var (isValid, reason) = LicenseCheckService.ValidateKey(key);
            if (!isValid)
            {
                MessageBox.Show(string.Format(Messages.MSG_BAD_LICENSE, reason), Captions.Default.LBL0004,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var dir = Path.GetDirectoryName(LicenseCheckService.LicenseFilePath);
            // GetDirectoryName returns null for a root path, and the folder may not exist before
            // the first save.
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // The trimmed key replaces any key that was stored before.
            File.WriteAllText(LicenseCheckService.LicenseFilePath, key);
            DialogResult = true;
        }

        private void CancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
