/*
 * Drives the common skill list window. The constructor builds its own view model from the project
 * path and folder name, gives it a delegate that clears the grid's sort arrows, and turns on the
 * column header context menu. Refresh and selection changes are passed on to the view model. A row
 * double-click runs the version detail command unless it lands on a check box or combo box cell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalvaTo.Entities;
using JalvaTo.Tools;
using JalvaTo.ViewModels;

namespace JalvaTo.Views
{
    /// <summary>
    /// M03_CommonSkillWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class M03_CommonSkillWindow : Window
    {
        public M03_CommonSkillWindow(Window owner, string targetProjectPath, string projectFolderName)
        {
            Owner = owner;
            InitializeComponent();

            var viewModel = new M03_CommonSkillViewModel(targetProjectPath, projectFolderName);
            DataContext = viewModel;
            viewModel.ClearSortDirections = () => SkillDataGrid.ClearSortDirections();
            SkillDataGrid.EnableColumnHeaderContextMenu(this);

            // Applied on Loaded so the first four columns stay fixed during horizontal scrolling.
            SkillDataGrid.Loaded += (_, _) => SkillDataGrid.FrozenColumnCount = 4;
        }

        // 更新ボタンクリック
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is M03_CommonSkillViewModel vm)
            {
                vm.RefreshData();
            }
        }

        // DataGrid選択changeによるCanExecute更新
        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is M03_CommonSkillViewModel vm)
            {
                vm.OnSelectedItemChanged();
            }
        }

        private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                dataGrid.SyncSelectedItemFromCells();
            }
        }

        // DataGridを有効なCellBorder上でクリックしても選択状態にする
        private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                dataGrid.HandlePreviewMouseLeftButtonDown(e);
            }
        }

        // 行ダブルクリックでバージョンアップ履歴ダイアログを表示（CheckBox/ComboBox列上では無効）
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid dataGrid)
            {
                return;
            }

            DependencyObject? source = e.OriginalSource as DependencyObject;
            // Double-clicks on headers or on empty space below the rows have no row and are
            // ignored.
            DataGridRow? row = source.FindVisualParent<DataGridRow>();
            if (row is null)
            {
                return;
            }

            if (dataGrid.IsCheckBoxOrComboBoxCell(e))
            {
                return;
            }

            // No row item is passed, so the command works on the view model's current selection,
            // which is kept in sync by the selection handlers above.
            if (DataContext is M03_CommonSkillViewModel vm
                && vm.ShowVersionDetailCommand.CanExecute(null))
            {
                vm.ShowVersionDetailCommand.Execute(null);
            }
        }

        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
        }

        private void DataGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
        }
    }
}
