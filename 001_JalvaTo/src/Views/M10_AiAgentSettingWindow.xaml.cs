/*
 * Code-behind for the AI agent settings dialog, which has a single grid. Like the other list
 * dialogs, it gives the view model delegates to clear sort arrows and commit pending edits. Edits
 * and left-clicks call SetDirty, and closing commits the open edit and then asks whether to save
 * unsaved changes. A BeginningEdit handler makes the session export and delete argument cells
 * editable only when the matching implementation value is "C".
 */
using JalvaTo.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace JalvaTo.Views;

/// <summary>AI Agent Setting ダイアログ。</summary>
public partial class M10_AiAgentSettingWindow : Window
{
    private readonly M10_AiAgentSettingViewModel _viewModel;

    public M10_AiAgentSettingWindow(M10_AiAgentSettingViewModel viewModel)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        _viewModel = viewModel;
        DataContext = _viewModel;
        _viewModel.ClearSortDirections = () => Tools.DataGridExtensions.ClearSortDirections(AiAgentsDataGrid);
        // Row-level commit with true pushes the open cell and row into the bound entity before a
        // save or close check.
        _viewModel.CommitPendingEdits = () => AiAgentsDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Tools.DataGridExtensions.EnableEditTracking(AiAgentsDataGrid, () => _viewModel.SetDirty(), null);
        // Attached in code, after edit tracking is turned on.
        AiAgentsDataGrid.BeginningEdit += AiAgentsDataGrid_BeginningEdit;
        // Yes calls SaveInternal and lets the close go on, No discards changes, and Cancel keeps
        // the dialog open.
        Closing += (_, args) =>
        {
            _viewModel.CommitPendingEdits?.Invoke();
            if (_viewModel.IsDirty)
            {
                var result = MessageBox.Show(Tools.Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE,
                    Tools.Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                    _viewModel.SaveInternal();
                else if (result == MessageBoxResult.Cancel)
                    args.Cancel = true;
            }
        };
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.SaveCommand.Execute(null);
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.RefreshData();
    }

    private void AiAgentsDataGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Rows that are not AgentSettingEntity, such as a placeholder new row, are never blocked.
        if (e.Row.Item is not Entities.AgentSettingEntity entity) return;

        // For example, if SessionExportImpl is anything but "C", including null, the
        // SessionExportArg cell refuses to enter edit mode. The two checks are independent, so
        // each argument column follows only its own setting.
        if (e.Column.SortMemberPath == "SessionExportArg" && entity.SessionExportImpl != "C")
            e.Cancel = true;
        if (e.Column.SortMemberPath == "SessionDeleteArg" && entity.SessionDeleteImpl != "C")
            e.Cancel = true;
    }

    private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
        if (sender is DataGrid dg) Tools.DataGridExtensions.SyncSelectedItemFromCells(dg);
    }

    private void DataGrid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is DataGrid dataGrid)
            Tools.DataGridExtensions.HandlePreviewMouseLeftButtonDown(dataGrid, e, () => _viewModel.SetDirty());
    }

    private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not DataGrid dataGrid) return;
        // 列ヘッダー上の場合は列表示の切り替えメニューを表示
        if (Tools.DataGridExtensions.HandleColumnHeaderContextMenu(dataGrid, e, this)) return;
        // 行内セルは行を選択してから共通の右クリックメニューを表示する
        Tools.DataGridExtensions.HandleContextMenuOpening<Entities.AgentSettingEntity>(dataGrid, e, DataContext);
    }
}
