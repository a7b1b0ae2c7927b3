/*
 * Lets the user type a width for a DataGrid column and checks it before accepting. The constructor
 * shows the column header and its current width as text, then selects that text so it can be
 * overwritten at once. OK rejects empty or unparsable text with a warning and keeps the dialog
 * open. Otherwise it stores the trimmed text in ResultWidth and closes with true. The static
 * TryParseWidth and ParseWidth turn such text into a DataGridLength, which callers can apply
 * themselves.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace JalvaTo.Views
{
    /// <summary>
    /// データグリッドの列幅を指定するダイアログ
    /// </summary>
    public partial class D15_DataGridColumnWidthDialog : System.Windows.Window
    {
        private readonly DataGridColumn _column;

        /// <summary>
        /// Stays null until OkClick accepts input, so read it only after ShowDialog returns true.
        /// </summary>
        public string ResultWidth { get; private set; } = null!;

        public D15_DataGridColumnWidthDialog(DataGridColumn column)
        {
            InitializeComponent();

            Owner = Application.Current.MainWindow;
            Title = $"D15:{Tools.Captions.Default.LBL9035}";

            _column = column;

            // 現在の列幅を表示
            ColumnNameText.Text = column.Header?.ToString() ?? "";
            // For example, Auto shows as "Auto", a 2-share star width as "2*" and a 120.6-pixel
            // width as "121".
            WidthTextBox.Text = ConvertWidthToString(column.Width);

            // フォーカスをテキストボックスに設定
            WidthTextBox.Focus();
            WidthTextBox.SelectAll();
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            // Trimming here means ResultWidth never keeps surrounding spaces.
            string input = WidthTextBox.Text?.Trim()!;

            if (string.IsNullOrEmpty(input))
            {
                MessageBox.Show(Tools.Messages.MSG_INVALID_WIDTH_INPUT,
                    Tools.Captions.Default.LBL0005,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 入力値の検証
            if (!TryParseWidth(input, out _))
            {
                MessageBox.Show(Tools.Messages.MSG_INVALID_WIDTH_INPUT,
                    Tools.Captions.Default.LBL0005,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ResultWidth = input;
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }
        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// DataGridLengthを文字列に変換
        /// </summary>
        private static string ConvertWidthToString(DataGridLength width)
        {
            if (width.IsAuto)
                return "Auto";

            if (width.IsStar)
            {
                // Starの場合は値を返す（0の場合は"*"）
                return width.Value > 0 ? $"{width.Value}*" : "*";
            }

            // Pixel widths are rounded to whole numbers, so the text may differ slightly from the
            // real width.
            return width.Value.ToString("0");
        }
        /// <summary>
        /// 入力文字列からDataGridLengthをパース
        /// </summary>
        public static bool TryParseWidth(string input, out DataGridLength result)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                result = default;
                return false;
            }

            // Trimming lets input such as "  auto " match the case-insensitive Auto test.
            input = input.Trim();

            // "Auto" (大文字小文字無視)
            if (input.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                result = DataGridLength.Auto;
                return true;
            }

            // "*" 単独
            if (input == "*")
            {
                // A bare "*" is read as one share, the same as "1*".
                result = new DataGridLength(1, DataGridLengthUnitType.Star);
                return true;
            }

            // 数値 + "*" (例: "2*")
            if (input.EndsWith("*", StringComparison.Ordinal))
            {
                // For example, "2.5*" leaves "2.5" and gives a 2.5 star width. "0*" or "abc*"
                // fails here and is never retried as a pixel value.
                var numPart = input[..^1];
                // The invariant culture makes "." the decimal separator in every locale. The > 0
                // test rejects zero, negative values and NaN.
                if (double.TryParse(numPart, NumberStyles.Any, CultureInfo.InvariantCulture, out double starValue)
                    && starValue > 0)
                {
                    result = new DataGridLength(starValue, DataGridLengthUnitType.Star);
                    return true;
                }

                result = default;
                return false;
            }

            // 数値のみ (Pixel)
            if (double.TryParse(input, NumberStyles.Any, CultureInfo.InvariantCulture, out double pixelValue)
                && pixelValue > 0)
            {
                // For example, "150" gives a fixed width of 150 pixels.
                result = new DataGridLength(pixelValue);
                return true;
            }

            result = default;
            return false;
        }

        /// <summary>
        /// 文字列からDataGridLengthを取得（ヘルパーメソッド）
        /// </summary>
        public static DataGridLength ParseWidth(string input)
        {
            // Empty or invalid text falls back to Auto instead of failing.
            return TryParseWidth(input, out var result) ? result : DataGridLength.Auto;
        }

    }
}
