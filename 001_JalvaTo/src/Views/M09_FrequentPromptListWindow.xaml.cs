/*
 * Code-behind for the frequent prompt list dialog. It sets the main window as owner and binds the
 * view model. It also turns on edit tracking with no dirty callback, adds the column-header
 * context menu, and gives the view model a delegate to clear the grid's sort arrows. No save
 * prompt is wired to closing.
 */
using JalvaTo.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalvaTo.Views;

/// <summary>Frequent Prompt List ダイアログ。</summary>
public partial class M09_FrequentPromptListWindow : Window
{
    private readonly M09_FrequentPromptListViewModel _viewModel;

    public M09_FrequentPromptListWindow(M09_FrequentPromptListViewModel viewModel)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        _viewModel = viewModel;
        DataContext = _viewModel;
        // Both callbacks are null, so edits here do not mark the view model dirty.
        Tools.DataGridExtensions.EnableEditTracking(FrequentPromptDataGrid, null, null);
        Tools.DataGridExtensions.EnableColumnHeaderContextMenu(FrequentPromptDataGrid, this);
        _viewModel.ClearSortDirections = () => Tools.DataGridExtensions.ClearSortDirections(FrequentPromptDataGrid);
    }

    private void FrequentPromptDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid dataGrid)
            Tools.DataGridExtensions.HandlePreviewMouseLeftButtonDown(dataGrid, e, null);
    }

    private void FrequentPromptDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid dg) return;
        Tools.DataGridExtensions.IsComboBoxColumn(dg.CurrentColumn);
    }
}
