/*
 * Lets the user pick one timeline folder from the fixed list in Kbns.TimelineFolders. The
 * constructor fills the combo box, preselects the entry equal to the current folder and falls back
 * to the first entry. OK copies the combo's SelectedValue into SelectedFolder and closes with a
 * true result. Cancel closes with false and leaves SelectedFolder null.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalvaTo.Constants;
using JalvaTo.Tools;

namespace JalvaTo.Views
{
    /// <summary>
    /// タイムラインフォルダー変更ダイアログ
    /// </summary>
    public partial class D09_TimelineFolderChangeDialog : Window
    {
        /// <summary>
        /// 選択されたフォルダー
        /// </summary>
        public string SelectedFolder { get; private set; }

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="currentFolder">現在のフォルダー</param>
        public D09_TimelineFolderChangeDialog(string currentFolder)
        {
            InitializeComponent();

            Owner = Application.Current.MainWindow;
            Title = "D09:" + Captions.Default.LBL9022;

            // Name and Value both hold the same folder string, so either member can serve as the
            // display or value path.
            var items = Kbns.TimelineFolders
                .Select(f => new { Name = f, Value = f })
                .ToArray();

            FolderComboBox.ItemsSource = items;

            if (currentFolder != null)
            {
                foreach (var item in items)
                {
                    // The comparison is exact and case-sensitive, so a current folder that differs
                    // only in letter case is not matched and falls through to the first-item
                    // default.
                    if (item.Value == currentFolder)
                    {
                        FolderComboBox.SelectedItem = item;
                        break;
                    }
                }
            }

            // This runs when currentFolder is null or matched nothing. With an empty folder list
            // nothing is selected, and OK then yields a null SelectedFolder.
            if (FolderComboBox.SelectedItem == null && items.Length > 0)
            {
                FolderComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// OKボタンクリック
        /// </summary>
        private void OkClick(object sender, RoutedEventArgs e)
        {
            SelectedFolder = FolderComboBox.SelectedValue as string;
            DialogResult = true;
        }

        /// <summary>
        /// Cancelボタンクリック
        /// </summary>
        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
