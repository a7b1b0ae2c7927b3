/*
 * Code-behind for the harness settings window: HarnessTreeItem rows appear in one DataGrid and the
 * data work is delegated to M05_HarnessViewModel. The constructor gives the view model delegates
 * for clearing the grid's sort state and committing the current cell edit, and it sends grid edit
 * tracking to SetDirty. Mouse handlers toggle expansion and checks, start editing the Name cell on
 * a single click, and open the code file on a double-click. On closing, name editing is ended and
 * pending edits are committed before unsaved changes are checked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using JalvaTo.ViewModels;
using JalvaTo.Models;
using JalvaTo.Entities;
using JalvaTo.Tools;

namespace JalvaTo.Views
{
    /// <summary>
    /// M05値ハーネス設定ウィンドウ
    /// </summary>
    public partial class M05_HarnessWindow : Window
    {
        /// <summary>
        /// Also set as the DataContext. Handlers call it directly instead of going through
        /// bindings.
        /// </summary>
        private readonly M05_HarnessViewModel _viewModel;

        public M05_HarnessWindow(M05_HarnessViewModel viewModel)
        {
            InitializeComponent();
            // Owning the main window keeps this window above it and minimizes it along with the
            // main window.
            this.Owner = Application.Current.MainWindow;
            _viewModel = viewModel;
            this.DataContext = _viewModel;

            // ソートリセットのコールバックを設定
            _viewModel.ClearSortDirections = () => DataGridControl.ClearSortDirections();

            // セル編集終了時にコミットするコールバックを設定
            _viewModel.CommitPendingEdits = () => DataGridControl.CommitEdit(DataGridEditingUnit.Cell, true);

            // 編集状態の変更を追跡（確定時に即反映、行／セルボタン列はキー押下で判定）
            DataGridControl.EnableEditTracking(() => _viewModel.SetDirty());
        }

        #region ツリーイベントハンドラ

        /// <summary>
        /// 展開グリフクリック
        /// </summary>
        private void ExpandGlyph_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's DataContext is the row's tree item. Any other context is
            // ignored, but the click is still marked handled.
            if (sender is FrameworkElement element && element.DataContext is HarnessTreeItem item)
            {
                item.IsExpanded = !item.IsExpanded;
            }
            // Marking the event handled keeps the glyph click from also reaching the grid's own
            // mouse handling.
            e.Handled = true;
        }

        /// <summary>
        /// チェックボックスクリック
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is HarnessTreeItem item)
            {
                item.IsChecked = !item.IsChecked;
            }
            e.Handled = true;
        }

        #endregion

        #region イベントハンドラ

        /// <summary>
        /// ツールバー：更新ボタンクリック
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // CanExecute is not checked here, unlike in the double-click handler.
            _viewModel.SaveCommand.Execute(null);
        }

        /// <summary>
        /// ツールバー：リフレッシュボタンクリック
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.RefreshData();
        }

        /// <summary>
        /// ウィンドウクロージング処理
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // 名前の編集状態を解除
            if (_viewModel.SelectedTreeItem is not null)
            {
                // Name edit mode is left before the cell commit and the dirty check below.
                _viewModel.SelectedTreeItem.IsEditing = false;
            }

            // 編集中のセルをコミット
            _viewModel.CommitPendingEdits?.Invoke();

            // This is read after the commit, so a value typed into a still-open cell counts as a
            // change.
            if (_viewModel.IsDirty)
            {
                var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE, Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                // Yes saves and then lets the window close. No closes without saving. Cancel keeps
                // the window open.
                if (result == MessageBoxResult.Yes)
                {
                    _viewModel.SaveData();
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }

        #endregion

        #region DataGridイベントハンドラ

        /// <summary>
        /// DataGridコンテキストメニュー表示時
        /// </summary>
        private void DataGridControl_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Other senders are ignored.
            if (sender is not DataGrid dataGrid) return;

            // If the column header menu handles the event, row handling is skipped.
            if (dataGrid.HandleColumnHeaderContextMenu(e, this)) return;

            dataGrid.HandleContextMenuOpening<HarnessTreeItem>(e, this.DataContext);
        }

        /// <summary>
        /// ハーネス設定DataGridのPreviewMouseLeftButtonDownイベントハンドラ。
        /// セルクリックで選択アンカーを同期する
        /// </summary>
        /// <param name="sender">DataGrid</param>
        /// <param name="e">イベント引数</param>
        private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This is a direct cast: the handler is expected to be attached only to a DataGrid.
            var dataGrid = (DataGrid)sender;

            // 名前列は初回シングルクリックで編集状態に入る
            var originalSource = e.OriginalSource as DependencyObject;
            var cell = originalSource.FindVisualParent<DataGridCell>();
            // Clicks outside a cell, on a cell already being edited, or on a cell with no column
            // return here without reaching the shared click handling at the end.
            if (cell is null || cell.IsEditing || cell.Column is null) return;

            // チェックボックスのクリックはそのまま通す
            if (originalSource.FindVisualParent<CheckBox>() is not null) return;

            // The Name column is recognised by its SortMemberPath. One click selects the row's
            // item and switches it to edit mode. Handled stops the grid from processing the click
            // further.
            if (!cell.Column.IsReadOnly
                && cell.Column is DataGridTemplateColumn templateColumn
                && templateColumn.SortMemberPath == "Name"
                && cell.DataContext is HarnessTreeItem clickedItem
                && !clickedItem.IsEditing)
            {
                _viewModel.SelectedDetailItem = clickedItem;
                clickedItem.IsEditing = true;
                e.Handled = true;
                return;
            }

            // Every other cell click goes to the shared grid click handling.
            dataGrid.HandlePreviewMouseLeftButtonDown(e);
        }

        /// <summary>
        /// DataGridのMouseDoubleClickイベントハンドラ
        /// </summary>
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid is null) return;

            // The walk starts from the element that was actually clicked, so double-clicks outside
            // any row, such as on headers or empty space, return here.
            var dataGridRow = (e.OriginalSource as DependencyObject).FindVisualParent<DataGridRow>();
            if (dataGridRow is null) return;

            // チェックボックス、コンボボックスセルは除外
            if (dataGrid.IsCheckBoxOrComboBoxCell(e)) return;

            // 確実に行アイテムを選択
            if (dataGridRow.Item is HarnessTreeItem item)
            {
                // The selection is set before CanExecute is asked, so the command is queried and
                // run with the double-clicked row selected.
                _viewModel.SelectedDetailItem = item;
            }

            // コードファイルを開く
            if (_viewModel.OpenCodeFileCommand.CanExecute(null))
            {
                _viewModel.OpenCodeFileCommand.Execute(null);
            }
        }

        #endregion
    }
}
