/*
 * Code-behind for the template list window. It shows TimelineTemplateFileEntity rows in one
 * DataGrid, backed by M07_TemplateListViewModel. Edit tracking marks the view model dirty, and
 * when a Kbn cell commits it also pushes the new value through SetKbn, keyed by file name. Closing
 * commits the open cell and offers to save through SaveTemplateDataInternal. A double-click opens
 * the template file, except on checkbox or combo box cells.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using JalvaTo.ViewModels;
using JalvaTo.Tools;
using JalvaTo.Entities;

namespace JalvaTo.Views
{
    /// <summary>
    /// M07テンプレート情報ウィンドウ
    /// </summary>
    public partial class M07_TemplateListWindow : Window
    {
        /// <summary>
        /// Handlers and the close lambda call the view model through this field.
        /// </summary>
        private readonly M07_TemplateListViewModel _viewModel;

        public M07_TemplateListWindow(M07_TemplateListViewModel viewModel)
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            _viewModel = viewModel;
            this.DataContext = _viewModel;

            // ソートリセットのコールバックを設定
            _viewModel.ClearSortDirections = () => TemplateDataGrid.ClearSortDirections();

            // セル編集終了時にコミットするコールバックを設定
            _viewModel.CommitPendingEdits = () => TemplateDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);

            // 編集状態の変更を追跡（確定時に即反映、行／セルボタン列はキー押下で判定）
            TemplateDataGrid.EnableEditTracking(
                () => _viewModel.SetDirty(),
                onCommitting: e =>
                {
                    // Kbn DataGridComboBox列の変更を即座にViewModelに反映
                    if (e.Column.SortMemberPath == "Kbn" && e.Row.Item is TimelineTemplateFileEntity templateEntity)
                    {
                        // The commit callback forwards the Kbn value that the row entity holds at
                        // commit time, keyed by FileName. This reaches the view model without
                        // waiting for a later save or refresh.
                        _viewModel.SetKbn(templateEntity.FileName, templateEntity.Kbn);
                    }
                });

            // ウィンドウが閉じられる時の処理
            this.Closing += (_, args) =>
            {
                // 編集中のセルをコミット
                _viewModel.CommitPendingEdits?.Invoke();

                // IsDirty is checked only after the commit above, so an unfinished cell edit still
                // triggers the prompt.
                if (_viewModel.IsDirty)
                {
                    var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE, Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Yes)
                    {
                        // Yes saves through the internal save method and the window then closes.
                        // No closes without saving. Cancel keeps it open.
                        _viewModel.SaveTemplateDataInternal();
                    }
                    else if (result == MessageBoxResult.Cancel)
                    {
                        args.Cancel = true;
                    }
                }
            };
        }

        #region イベントハンドラ

        /// <summary>
        /// ツールバー：更新ボタンクリック
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The command runs with a null parameter and no CanExecute check.
            _viewModel.SaveCommand.Execute(null);
        }

        /// <summary>
        /// ツールバー：リフレッシュボタンクリック
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.RefreshData();
        }

        private void TemplateDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                // SetDirty is passed into the shared click handling so that click-driven changes
                // also mark the window as modified.
                dataGrid.HandlePreviewMouseLeftButtonDown(e, () => _viewModel.SetDirty());
            }
        }

        /// <summary>
        /// DataGridのMouseDoubleClickイベントハンドラ
        /// </summary>
        private void TemplateDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid is null) return;

            var dataGridRow = (e.OriginalSource as DependencyObject).FindVisualParent<DataGridRow>();
            // Double-clicks outside a row return without opening anything.
            if (dataGridRow is null) return;

            // チェックボックス、コンボボックスセルは除外
            if (dataGrid.IsCheckBoxOrComboBoxCell(e)) return;

            // KBN列（DataGridComboBoxColumn）のセルではダブルクリック動作を無効化
            var originalSource = e.OriginalSource as DependencyObject;
            var cell = originalSource.FindVisualParent<DataGridCell>();
            // The null-conditional yields null when no cell is found, and "is true" treats that as
            // false, so only a confirmed combo box cell stops the double-click here.
            if (cell?.Column.IsComboBoxColumn() is true) return;

            // 編集中のセルをコミット（KBNフィルタの再計算前に行う）
            _viewModel.CommitPendingEdits?.Invoke();

            // The commit above runs before this check, so the command sees the committed values.
            if (_viewModel.OpenTemplateFileCommand.CanExecute(null))
            {
                _viewModel.OpenTemplateFileCommand.Execute(null);
            }
        }

        /// <summary>
        /// DataGridコンテキストメニュー表示時
        /// </summary>
        private void TemplateDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is not DataGrid dataGrid) return;
            // When the header menu handles the event, no row menu is prepared.
            if (dataGrid.HandleColumnHeaderContextMenu(e, this)) return;
            dataGrid.HandleContextMenuOpening<TimelineTemplateFileEntity>(e, this.DataContext);
        }

        #endregion
    }
}
