/*
 * Code-behind for the version detail window. It has two DataGrids, one for version details and one
 * for revision details, and both are backed by one M06_VersionDetailViewModel. Each view model
 * callback, clearing sorts and committing edits, acts on both grids. Edits in either grid mark the
 * view model dirty. A Closing handler is attached in the constructor: it commits pending edits and
 * asks whether to save. Double-clicking a version row only selects it. Double-clicking a revision
 * row selects it and then runs the open-report command.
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
    /// M06バージョン詳細ウィンドウ
    /// </summary>
    public partial class M06_VersionDetailWindow : Window
    {
        /// <summary>
        /// Handlers use this field. The revision double-click handler instead reads the view model
        /// back from DataContext.
        /// </summary>
        private readonly M06_VersionDetailViewModel _viewModel;

        public M06_VersionDetailWindow(M06_VersionDetailViewModel viewModel)
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            _viewModel = viewModel;
            // The view model must be set before the callbacks below are assigned to it.
            this.DataContext = viewModel;

            // ソートリセットのコールバックを設定
            _viewModel.ClearSortDirections = () =>
            {
                VersionDetailsDataGrid.ClearSortDirections();
                // Both grids are reset together, so neither one keeps a sort arrow after the view
                // model requests a reset.
                RevisionDetailsDataGrid.ClearSortDirections();
            };

            // セル編集終了時にコミットするコールバックを設定
            _viewModel.CommitPendingEdits = () =>
            {
                VersionDetailsDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                // Both grids are committed, because the user may have left a cell open in either
                // one.
                RevisionDetailsDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            };

            // 編集状態の変更を追跡（確定時に即反映、行／セルボタン列はキー押下で判定）
            VersionDetailsDataGrid.EnableEditTracking(() => _viewModel.SetDirty());
            // Both grids share one dirty flag, so an edit in either one triggers the save prompt.
            RevisionDetailsDataGrid.EnableEditTracking(() => _viewModel.SetDirty());

            // ウィンドウが閉じられる時の処理
            this.Closing += (_, args) =>
            {
                // 編集中のセルをコミット
                _viewModel.CommitPendingEdits?.Invoke();

                if (_viewModel.IsDirty)
                {
                    var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE, Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                    // Yes saves and lets the window close. No closes without saving. Cancel sets
                    // args.Cancel to keep the window open.
                    if (result == MessageBoxResult.Yes)
                    {
                        _viewModel.SaveData();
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
            // Execute is called with no argument and no CanExecute check.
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
        /// セル選択変更ハンドラ（テンプレートボタン等のクリックで確実に反映）
        /// </summary>
        private void VersionDetailsDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Clicks inside cell templates, such as buttons, may change the selected cells without
            // updating SelectedItem, so the selection is synced from the cells here.
            if (sender is DataGrid dataGrid) dataGrid.SyncSelectedItemFromCells();
        }

        private void RevisionDetailsDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // This does the same sync as the version grid handler, applied to the revision grid.
            if (sender is DataGrid dataGrid) dataGrid.SyncSelectedItemFromCells();
        }

        /// <summary>
        /// DataGridコンテキストメニュー表示時
        /// </summary>
        private void VersionDetailsDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is not DataGrid dataGrid) return;

            // A handled column header menu skips the row menu.
            if (dataGrid.HandleColumnHeaderContextMenu(e, this)) return;

            // コンテキストメニューを開く行を選択状態にする
            dataGrid.HandleContextMenuOpening<VersionDetailEntity>(e, this.DataContext);
        }

        private void VersionDetailsDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                // Casting with a pattern match means a non-DataGrid sender does nothing.
                dataGrid.HandlePreviewMouseLeftButtonDown(e);
            }
        }

        /// <summary>
        /// DataGridのMouseDoubleClickイベントハンドラ
        /// </summary>
        private void VersionDetailsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid is null) return;

            var dataGridRow = (e.OriginalSource as DependencyObject).FindVisualParent<DataGridRow>();
            // Double-clicks that land outside a row end here.
            if (dataGridRow is null) return;

            // チェックボックス、コンボボックスセルは除外
            if (dataGrid.IsCheckBoxOrComboBoxCell(e)) return;

            // 確実に行アイテムを選択
            if (dataGridRow.Item is VersionDetailEntity item)
            {
                // The version grid only selects on a double-click. No command runs.
                dataGrid.SelectedItem = item;
            }
        }

        private void RevisionDetailsDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                dataGrid.HandlePreviewMouseLeftButtonDown(e);
            }
        }

        /// <summary>
        /// 改訂履歴DataGridのMouseDoubleClickイベントハンドラ
        /// </summary>
        private void RevisionDetailsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid is null) return;

            var dataGridRow = (e.OriginalSource as DependencyObject).FindVisualParent<DataGridRow>();
            if (dataGridRow is null) return;

            // チェックボックス、コンボボックスセルは除外
            if (dataGrid.IsCheckBoxOrComboBoxCell(e)) return;

            // 確実に行アイテムを選択
            if (dataGridRow.Item is RevisionDetailEntity item)
            {
                // The revision row is selected before the command is queried, so the report opened
                // is for the clicked row.
                dataGrid.SelectedItem = item;
            }

            // Nothing runs if DataContext is not an M06_VersionDetailViewModel or if the command
            // reports it cannot execute.
            if (DataContext is M06_VersionDetailViewModel vm && vm.OpenReportCommand.CanExecute(null))
            {
                vm.OpenReportCommand.Execute(null);
            }
        }

        /// <summary>
        /// 改訂履歴DataGridコンテキストメニュー表示時
        /// </summary>
        private void RevisionDetailsDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is not DataGrid dataGrid) return;

            if (dataGrid.HandleColumnHeaderContextMenu(e, this)) return;

            // コンテキストメニューを開く行を選択状態にする
            dataGrid.HandleContextMenuOpening<RevisionDetailEntity>(e, this.DataContext);
        }

        #endregion
    }
}
