/*
 * Code-behind for the harness WBS list dialog, which joins two grids, WbsDataGrid and
 * TrackingDataGrid, to the view model. The constructor hands the view model three delegates that
 * reach into the grids: clear sort arrows, commit pending edits, and focus the code cell of a new
 * row. It also turns on edit tracking, so any grid edit calls SetDirty. Pending edits are
 * committed before sorting and before the close check, so IsDirty and the bound entities hold the
 * last typed value. Double-clicks open the rules or report file through view-model commands, and
 * the row context menu's enabled states are reread from view-model flags each time it opens.
 */
using JalvaTo.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalvaTo.Views;

/// <summary>Harness WBS List（M08）ダイアログ。</summary>
public partial class M08_HarnessWBSListWindow : Window
{
    /// <summary>
    /// The caller supplies this, and it also becomes the DataContext; the delegates assigned below
    /// capture this window's grids.
    /// </summary>
    private readonly M08_HarnessWBSListViewModel _viewModel;

    public M08_HarnessWBSListWindow(M08_HarnessWBSListViewModel viewModel)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        _viewModel = viewModel;
        DataContext = _viewModel;
        // The second argument marks the view model dirty on edits; the third checks an ending edit
        // and can cancel it.
        Tools.DataGridExtensions.EnableEditTracking(WbsDataGrid, () => _viewModel.SetDirty(),
            e =>
            {
                // The column is matched by SortMemberPath, not header text, so a changed caption
                // does not break the check.
                if (e.Column.SortMemberPath == "WbsCode")
                {
                    var txt = e.EditingElement as TextBox;
                    // Trimming makes an all-space code count as empty, and a null Text is treated
                    // as "". Editors that are not a TextBox skip the check.
                    if (txt is not null && string.IsNullOrEmpty(txt.Text?.Trim() ?? ""))
                    {
                        // A null header yields an empty column name in the warning text.
                        var columnName = e.Column.Header?.ToString() ?? "";
                        MessageBox.Show(string.Format(Tools.Messages.MSG_REQUIRED_FIELD, columnName),
                            Tools.Captions.Default.LBL0005, MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Cancelling the ending edit keeps the cell in edit mode, so a blank
                        // WbsCode cannot be left behind.
                        e.Cancel = true;
                    }
                }
            });
        // The tracking grid only marks dirty and has no field validation.
        Tools.DataGridExtensions.EnableEditTracking(TrackingDataGrid, () => _viewModel.SetDirty(), null);
        _viewModel.ClearSortDirections = () =>
        {
            Tools.DataGridExtensions.ClearSortDirections(WbsDataGrid);
            Tools.DataGridExtensions.ClearSortDirections(TrackingDataGrid);
        };
        // Passing true to CommitEdit at row level commits the open cell and then the row in both
        // grids, so the entities hold the typed values.
        _viewModel.CommitPendingEdits = () =>
        {
            WbsDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            TrackingDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
        };
        _viewModel.FocusOnNewRowCode = () =>
        {
            // Background priority defers the work until the grid has laid out the new row. Run at
            // once, the row container may not exist yet, and BeginEdit would have no cell to open.
            Dispatcher.BeginInvoke(() =>
            {
                // The selection can be cleared before the deferred call runs, so it is checked
                // again here.
                if (_viewModel.SelectedItem is null) return;
                var codeColumn = WbsDataGrid.Columns.FirstOrDefault(c => c.SortMemberPath == "WbsCode");
                if (codeColumn is null) return;
                WbsDataGrid.CurrentCell = new DataGridCellInfo(_viewModel.SelectedItem, codeColumn);
                WbsDataGrid.ScrollIntoView(_viewModel.SelectedItem, codeColumn);
                WbsDataGrid.Focus();
                WbsDataGrid.BeginEdit();
            }, System.Windows.Threading.DispatcherPriority.Background);
        };
        // The commit runs first, so an edit still open in a cell counts toward IsDirty. Yes saves
        // and closes, No closes without saving, and Cancel keeps the window open.
        Closing += (_, args) =>
        {
            _viewModel.CommitPendingEdits?.Invoke();
            if (_viewModel.IsDirty)
            {
                var result = MessageBox.Show(Tools.Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE,
                    Tools.Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                    _viewModel.SaveWbsInternal();
                else if (result == MessageBoxResult.Cancel)
                    args.Cancel = true;
            }
        };
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Data loads on Loaded, not in the constructor, so the view model's delegates are all set
        // before it runs.
        _viewModel.InitializeData();
    }

    private void WbsDataGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // Clears any selection the grid applied when it loaded, so no row starts out selected.
        WbsDataGrid.UnselectAll();
        Tools.DataGridExtensions.EnableAutoSortDirectionSync(WbsDataGrid);
    }

    private void TrackingDataGrid_Loaded(object sender, RoutedEventArgs e)
    {
        Tools.DataGridExtensions.EnableAutoSortDirectionSync(TrackingDataGrid);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.SaveCommand.Execute(null);
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.RefreshData();
    }

    private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid dataGrid)
            Tools.DataGridExtensions.HandlePreviewMouseLeftButtonDown(dataGrid, e, null);
    }

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on headers or empty space find no DataGridRow and do nothing, and clicks
        // on checkbox or combobox cells are also ignored.
        if (sender is not DataGrid dg) return;
        var row = Tools.VisualTreeHelperExtensions.FindVisualParent<DataGridRow>(e.OriginalSource as System.Windows.DependencyObject);
        if (row is null) return;
        if (Tools.DataGridExtensions.IsCheckBoxOrComboBoxCell(dg, e)) return;
        if (row.Item is not Entities.HarnessWbsEntity wbs) return;
        // The command gets no parameter. It opens only when the clicked row has a rules file name.
        if (!string.IsNullOrEmpty(wbs.RulesFile))
            _viewModel.OpenRulesCodeCommand.Execute(null);
    }

    private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Commits the edit before the rows reorder, so the edited value is not lost or left on a
        // moved row.
        _viewModel.CommitPendingEdits?.Invoke();
    }

    private void WbsDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
        if (sender is DataGrid dg) Tools.DataGridExtensions.SyncSelectedItemFromCells(dg);
    }

    private void WbsDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not DataGrid dataGrid) return;
        // 列ヘッダー上の場合は列表示の切り替えメニューを表示
        if (Tools.DataGridExtensions.HandleColumnHeaderContextMenu(dataGrid, e, this)) return;
        // 行内セルは行を選択してから共通の右クリックメニューを表示する
        Tools.DataGridExtensions.HandleContextMenuOpening<Entities.HarnessWbsEntity>(dataGrid, e, DataContext);
        // XAML で設定した ContextMenu に IsEnabled を設定
        var row = Tools.VisualTreeHelperExtensions.FindVisualParent<DataGridRow>(e.OriginalSource as System.Windows.DependencyObject);
        // The menu is read from the clicked row, so nothing happens when the right-click is
        // outside a row.
        var menu = row?.ContextMenu;
        if (menu is not null)
            SetContextMenuIsEnabled(menu);
    }

    /// <summary>コンテキストメニューの各 MenuItem に IsEnabled を設定する。</summary>
    private void SetContextMenuIsEnabled(System.Windows.Controls.ContextMenu menu)
    {
        // Only MenuItem entries are checked, so separators are skipped. Items are matched by
        // command instance, and items with any other command keep their state.
        foreach (var item in menu.Items.OfType<System.Windows.Controls.MenuItem>())
        {
            if (item.Command == _viewModel.OpenRulesCodeCommand)
                item.IsEnabled = _viewModel.IsOpenRulesCodeEnabled;
            else if (item.Command == _viewModel.CopyWbsRowCommand || item.Command == _viewModel.InsertWbsRowCommand)
                item.IsEnabled = _viewModel.IsRowSelected;
            else if (item.Command == _viewModel.DeleteWbsRowCommand)
                item.IsEnabled = _viewModel.IsDeleteRowEnabled;
        }
    }

    private void TrackingDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid dataGrid)
            Tools.DataGridExtensions.HandlePreviewMouseLeftButtonDown(dataGrid, e, null);
    }

    private void TrackingDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not DataGrid dataGrid) return;
        // 列ヘッダー上の場合は列表示の切り替えメニューを表示
        if (Tools.DataGridExtensions.HandleColumnHeaderContextMenu(dataGrid, e, this)) return;
        // 行内セルは行を選択してから共通の右クリックメニューを表示する
        Tools.DataGridExtensions.HandleContextMenuOpening<Entities.HarnessWbsDetailEntity>(dataGrid, e, DataContext);
    }

    private void TrackingDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
        if (sender is DataGrid dg) Tools.DataGridExtensions.SyncSelectedItemFromCells(dg);
    }

    /// <summary>Tracking DataGrid のセルをダブルクリックしたら対応する報告書ファイルを開く。</summary>
    private void TrackingDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid dg) return;

        var row = Tools.VisualTreeHelperExtensions.FindVisualParent<DataGridRow>(e.OriginalSource as System.Windows.DependencyObject);
        if (row is null) return;

        if (Tools.DataGridExtensions.IsCheckBoxOrComboBoxCell(dg, e)) return;

        // Rows other than HarnessWbsDetailEntity, and rows with no report file name, do nothing.
        if (row.Item is not Entities.HarnessWbsDetailEntity detail) return;
        if (!string.IsNullOrEmpty(detail.ReportFile))
            _viewModel.OpenReportCommand.Execute(null);
    }

    private void TrackingDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Same commit-before-sort step as the WBS grid, for the tracking grid.
        _viewModel.CommitPendingEdits?.Invoke();
    }
}
