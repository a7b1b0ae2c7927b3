/*
 * Drives the external reference project list window. The view model arrives through DataContext
 * after construction, so the sort-clearing delegate is attached whenever a matching view model is
 * set. The grid freezes three columns on load, refresh is passed on to the view model, and a row
 * double-click opens the row's project path in Explorer.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalvaTo.Entities;
using JalvaTo.Tools;
using JalvaTo.ViewModels;

namespace JalvaTo.Views
{
    /// <summary>
    /// M04_ExternalRefListWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class M04_ExternalRefListWindow : Window
    {
        public M04_ExternalRefListWindow(Window owner)
        {
            Owner = owner;
            InitializeComponent();

            // Runs on every DataContext change, so a replacement view model also gets the
            // delegate. A DataContext of any other type is left untouched.
            DataContextChanged += (_, _) =>
            {
                if (DataContext is M04_ExternalRefListViewModel vm)
                {
                    vm.ClearSortDirections = () => RefProjectsDataGrid.ClearSortDirections();
                }
            };

            RefProjectsDataGrid.EnableColumnHeaderContextMenu(this);
        }

        // 更新ボタンクリック
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is M04_ExternalRefListViewModel vm)
            {
                vm.RefreshData();
            }
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem はDataGridのバインディングで自動連携
        }

        private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                dataGrid.SyncSelectedItemFromCells();
            }
        }

        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                // Keeps the first three columns in place during horizontal scrolling.
                dataGrid.FrozenColumnCount = 3;
            }
        }

        // DataGrid 空白行 / NRT 行 / チェックボックス列でも選択状態にする
        private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                dataGrid.HandlePreviewMouseLeftButtonDown(e);
            }
        }

        private void DataGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
        }

        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
        }

        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid dataGrid)
            {
                return;
            }

            DependencyObject? source = e.OriginalSource as DependencyObject;
            // Double-clicks outside any row, such as on headers or blank space, end here.
            DataGridRow? row = source.FindVisualParent<DataGridRow>();
            if (row is null)
            {
                return;
            }

            if (dataGrid.IsCheckBoxOrComboBoxCell(e))
            {
                return;
            }

            // Row.Item が ExternalRefProjectEntity で ProjectPath が非空の場合のみ Explorer で開く
            if (row.Item is ExternalRefProjectEntity entity && !string.IsNullOrEmpty(entity.ProjectPath))
            {
                Process.Start("explorer.exe", entity.ProjectPath);
            }
        }
    }
}
