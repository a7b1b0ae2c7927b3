/*
 * Code-behind for the main window: it creates the view model, makes it the DataContext and hands
 * it callbacks so it can clear sort arrows and commit in-progress grid edits. Both grids report
 * edits through SetDirty, and the project-folder grid also vetoes commits that fail
 * ValidateProjectFoldersForSave. Closing commits pending edits, offers to save a dirty state and
 * records the selection. Loaded sets frozen columns, column visibility and license state. The
 * other handlers forward clicks to view-model commands and let the user reorder project folders by
 * drag-and-drop through MoveFolder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JalvaTo.Models.Common;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using JalvaTo.ViewModels;
using JalvaTo.Views;

namespace JalvaTo.Views
{
    /// <summary>Main window. DataContext is set in code.</summary>
    public partial class M01_MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and used as DataContext; every handler below works
        /// through it, so it is never null after construction.
        /// </summary>
        private readonly M01_MainViewModel _viewModel;

        public M01_MainWindow()
        {
            InitializeComponent();
            Icon = BitmapFrame.Create(new Uri("Images/logo2.ico", UriKind.Relative));
            _viewModel = new M01_MainViewModel();
            DataContext = _viewModel;
            // The view model has no reference to the grids, so it gets these callbacks; they are
            // assigned right after DataContext so they exist before anything in the view model can
            // invoke them.
            _viewModel.ClearSortDirections = () =>
            {
                ProjectFoldersDataGrid.ClearSortDirections();
                SessionCommandsDataGrid.ClearSortDirections();
            };
            // Committing the whole row with exit-edit set to true pushes a cell still being edited
            // into its bound item, so a typed but unconfirmed value is not lost when saving or
            // closing.
            _viewModel.CommitPendingEdits = () =>
            {
                ProjectFoldersDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
                SessionCommandsDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            };
            SessionCommandsDataGrid.EnableEditTracking(() => _viewModel.SetDirty());
            // The second callback receives the commit event args; setting Cancel keeps the row
            // from committing while folder validation fails.
            ProjectFoldersDataGrid.EnableEditTracking(() => _viewModel.SetDirty(), e =>
            {
                e.Cancel = !_viewModel.ValidateProjectFoldersForSave();
            });
            Closing += (_, args) =>
            {
                // Commits first so an unfinished cell edit both marks the state dirty and is
                // included in any save.
                _viewModel.CommitPendingEdits?.Invoke();
                if (_viewModel.IsDirty)
                {
                    var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE, Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                    // Yes saves the data and the session command metadata and then closes; No
                    // closes without saving; Cancel aborts the close and also skips saving the
                    // selection.
                    if (result == MessageBoxResult.Yes)
                    {
                        _viewModel.SaveData();
                        _viewModel.SaveSessionCommandMeta();
                    }
                    else if (result == MessageBoxResult.Cancel)
                    {
                        args.Cancel = true;
                        return;
                    }
                }
                _viewModel.SaveSelectionForRestart();
            };
            Loaded += (_, _) =>
            {
                // The first two columns of each grid stay in place while scrolling horizontally.
                ProjectFoldersDataGrid.FrozenColumnCount = 2;
                SessionCommandsDataGrid.FrozenColumnCount = 2;
                SkillColumn.Visibility = _viewModel.IsSkillColumnVisible;
                CommandColumn.Visibility = _viewModel.IsCommandColumnVisible;
                // Column visibility is recomputed only when ShowSkill changes, and both columns
                // are refreshed together.
                _viewModel.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(_viewModel.ShowSkill))
                    {
                        SkillColumn.Visibility = _viewModel.IsSkillColumnVisible;
                        CommandColumn.Visibility = _viewModel.IsCommandColumnVisible;
                    }
                };
                // When the first check fails the license dialog is shown, and the check is
                // repeated only if the dialog returns true; whatever LicenseValid ends up as is
                // copied to the view model and command states are refreshed to reflect it.
                LicenseCheckService.Check();
                if (!LicenseCheckService.LicenseValid)
                {
                    var dialog = new D01_LicenseInputDialog();
                    if (dialog.ShowDialog() == true)
                        LicenseCheckService.Check();
                }
                _viewModel.IsLicenseValid = LicenseCheckService.LicenseValid;
                _viewModel.RefreshCommandStates();
                // ライセンス確認等の最後にダイアログ表示すると表示されないことがあったため、ディスパッチャキューへバックグラウンド優先度で遅延実行を依頼してダイアログ表示する
                Dispatcher.BeginInvoke(new Action(() => _viewModel.ShowPendingDuplicateWarning()), System.Windows.Threading.DispatcherPriority.Background);
            };
        }

        /// <summary>
        /// Opens the timeline log, except when the click is outside any row, such as on a header,
        /// or on a check box or combo box cell, so toggling those cells does not also fire the
        /// command.
        /// </summary>
        private void ProjectFoldersDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid dataGrid) return;

            var row = (e.OriginalSource as DependencyObject)?.FindVisualParent<DataGridRow>();
            if (row == null) return;
            if (dataGrid.IsCheckBoxOrComboBoxCell(e)) return;

            // Execute is called directly here, so CanExecute is checked first to respect the
            // command's own rules.
            if (_viewModel.ToolbarShowTimelineLogCommand.CanExecute(null))
                _viewModel.ToolbarShowTimelineLogCommand.Execute(null);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e) => _viewModel.SaveCommand.Execute(null);
        private void RefreshButton_Click(object sender, RoutedEventArgs e) => _viewModel.RefreshData();

        private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (sender is DataGrid dataGrid)
                dataGrid.SyncSelectedItemFromCells();
        }

        /// <summary>
        /// The button's DataContext is the folder of its row. ResolvedPath may throw, so any
        /// exception falls back to the application directory, as does an empty or missing path;
        /// only a confirmed dialog writes the chosen folder back to Path.
        /// </summary>
        private void FolderPathBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not ProjectFolder folder)
                return;
            var dialog = new OpenFolderDialog();
            string initialDir;
            try
            {
                initialDir = folder.ResolvedPath;
            }
            catch (Exception)
            {
                initialDir = AppContext.BaseDirectory;
            }
            if (!string.IsNullOrEmpty(initialDir) && System.IO.Directory.Exists(initialDir))
                dialog.InitialDirectory = initialDir;
            else
                dialog.InitialDirectory = AppContext.BaseDirectory;
            if (dialog.ShowDialog() == true)
                folder.Path = dialog.FolderName;
        }

        /// <summary>
        /// Drag state for reordering folders: _dragStartPoint is cleared when a press lands outside
        /// the first column, and both fields are cleared once a drag finishes.
        /// </summary>
        private Point? _dragStartPoint;
        private object? _dragItem;

        private void ProjectFoldersDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid dataGrid)
            {
                _dragStartPoint = null;
                return;
            }
            var cell = (e.OriginalSource as DependencyObject)?.FindVisualParent<DataGridCell>();
            if (cell?.Column == null)
            {
                _dragStartPoint = null;
                return;
            }
            // Only a press in the first displayed column starts a drag, and the event is left
            // unhandled so the row still gets selected; presses in other columns go to the shared
            // helper with SetDirty as its callback.
            if (cell.Column.DisplayIndex == 0)
            {
                var row = cell.FindVisualParent<DataGridRow>();
                if (row?.Item == null)
                {
                    _dragStartPoint = null;
                    return;
                }
                _dragItem = row.Item;
                _dragStartPoint = e.GetPosition(dataGrid);
                return;
            }
            _dragStartPoint = null;
            dataGrid.HandlePreviewMouseLeftButtonDown(e, () => _viewModel.SetDirty());
        }

        private void ProjectFoldersDataGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only after the pointer passes the system drag threshold on either
            // axis; with a threshold of 4, moving 3 right and 2 down does nothing, while moving 5
            // right starts it.
            if (_dragStartPoint == null || _dragItem == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            var current = e.GetPosition((IInputElement)sender);
            if (Math.Abs(current.X - _dragStartPoint.Value.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - _dragStartPoint.Value.Y) <= SystemParameters.MinimumVerticalDragDistance)
                return;
            // DoDragDrop blocks until the drop completes, so clearing the state afterwards stops
            // the next move event from starting a second drag.
            DragDrop.DoDragDrop((DependencyObject)sender, _dragItem, DragDropEffects.Move);
            _dragStartPoint = null;
            _dragItem = null;
        }

        private void ProjectFoldersDataGrid_DragOver(object sender, DragEventArgs e)
        {
            // Only ProjectFolder data is accepted; anything else shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(typeof(ProjectFolder)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void ProjectFoldersDataGrid_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(ProjectFolder)))
                return;
            if (e.Data.GetData(typeof(ProjectFolder)) is not ProjectFolder draggedItem)
                return;
            var position = e.GetPosition((IInputElement)sender);
            // The row under the drop point is found by hit-testing; a drop on empty space, on a
            // non-folder row or on the dragged row itself is ignored. Dropping the item at index 4
            // onto the row at index 1 calls MoveFolder(4, 1) and then reselects the moved item.
            var hitTest = VisualTreeHelper.HitTest((Visual)sender, position);
            var targetRow = hitTest?.VisualHit.FindVisualParent<DataGridRow>();
            if (targetRow?.Item is not ProjectFolder targetItem || targetItem == draggedItem)
                return;
            int fromIndex = _viewModel.ProjectFolders.IndexOf(draggedItem);
            int toIndex = _viewModel.ProjectFolders.IndexOf(targetItem);
            _viewModel.MoveFolder(fromIndex, toIndex);
            _viewModel.SelectedProjectFolder = draggedItem;
            e.Handled = true;
        }

        private void ProjectFoldersDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is not DataGrid dataGrid) return;
            // A right-click on a column header gets its own menu and stops here; otherwise the row
            // menu is prepared against the window's DataContext.
            if (dataGrid.HandleColumnHeaderContextMenu(e, this)) return;

            dataGrid.HandleContextMenuOpening<ProjectFolder>(e, DataContext);
        }

        /// <summary>
        /// This grid has no drag support, so every press goes straight to the shared helper.
        /// </summary>
        private void SessionCommandsDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGrid dataGrid)
                dataGrid.HandlePreviewMouseLeftButtonDown(e, () => _viewModel.SetDirty());
        }

        /// <summary>
        /// Uses the same guards as the folder grid's double-click but runs OpenSessionCommand.
        /// </summary>
        private void SessionCommandsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid dataGrid) return;
            var row = (e.OriginalSource as DependencyObject)?.FindVisualParent<DataGridRow>();
            if (row == null) return;
            if (dataGrid.IsCheckBoxOrComboBoxCell(e)) return;
            if (_viewModel.OpenSessionCommand.CanExecute(null))
                _viewModel.OpenSessionCommand.Execute(null);
        }
    }
}
