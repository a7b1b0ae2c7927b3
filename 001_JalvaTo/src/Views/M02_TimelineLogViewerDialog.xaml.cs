/*
 * Connects the timeline log grid to its view model. The constructor gives the view model delegates
 * for clearing sort headers, fixing column widths, committing edits and scrolling to the
 * selection, so the view model can drive the grid without holding a reference to it. Edit events
 * limit editing on rows whose log file name is empty, and add a blank Flag option for the length
 * of one edit. When the current cell is in the parent report column, the buttons and double-click
 * open that row's parent report first, and otherwise fall back to the selected entry's report or
 * the detail command. Closing commits edits, stops three watches and asks about unsaved changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalvaTo.Entities;
using JalvaTo.Models.Common;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using JalvaTo.ViewModels;
using JalvaTo.Views.Parts;

namespace JalvaTo.Views
{
    /// <summary>
    /// M02_TimelineLogViewerDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class M02_TimelineLogViewerDialog : Window
    {
        #region フィールド

        private readonly M02_TimelineLogViewerViewModel _viewModel;
        /// <summary>
        /// True only between PreparingCellForEdit inserting FlagClearItem and CellEditEnding
        /// removing it, so the edit end removes only an item that this dialog inserted.
        /// </summary>
        private bool _flagClearItemAdded;
        /// <summary>
        /// A single shared instance, because CellEditEnding removes it by reference and must find
        /// the very object it inserted. Its empty Value is also what the insert check looks for.
        /// </summary>
        private static readonly FlagOptionItem FlagClearItem = new("", null);

        #endregion

        #region コンストラクタ

        public M02_TimelineLogViewerDialog(M02_TimelineLogViewerViewModel viewModel)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            _viewModel = viewModel;
            DataContext = _viewModel;

            // Each tracked edit marks the view model dirty, and the Closing handler reads that
            // flag to decide whether to prompt.
            LogEntriesDataGrid.EnableEditTracking(
                () => _viewModel.SetDirty());

            LogEntriesDataGrid.BeginningEdit += LogEntriesDataGrid_BeginningEdit;
            LogEntriesDataGrid.PreparingCellForEdit += LogEntriesDataGrid_PreparingCellForEdit_Flag;
            LogEntriesDataGrid.CellEditEnding += LogEntriesDataGrid_CellEditEnding_Flag;

            // Applied on Loaded so the first three columns stay in place during horizontal
            // scrolling.
            LogEntriesDataGrid.Loaded += (_, _) => LogEntriesDataGrid.FrozenColumnCount = 3;

            // Sort ヘッダークリア + 列幅確定
            _viewModel.ClearSortDirections = () => LogEntriesDataGrid.ClearSortDirections();
            _viewModel.RefreshColumnWidths = () => LogEntriesDataGrid.RefreshFixedStarWidths();

            // Closing and Sorting call this first, so a cell still in edit mode is written to its
            // entry before the view is rebuilt or the data is saved.
            _viewModel.CommitPendingEdits = () =>
            {
                LogEntriesDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            };

            _viewModel.ScrollToSelectedEntry = () =>
            {
                // The entry is captured now, so the deferred action scrolls to the entry selected
                // at call time. The Items.Contains check skips it if it is no longer in the grid
                // by then.
                var target = _viewModel.SelectedEntry;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (target == null) return;
                    if (!LogEntriesDataGrid.Items.Contains(target)) return;
                    LogEntriesDataGrid.ScrollIntoView(target);
                }));
            };

            // クローズ確認
            Closing += (_, args) =>
            {
                _viewModel.CommitPendingEdits?.Invoke();
                // Read before StopFolderWatch, so that the Cancel branch can restore folder
                // watching to its earlier state.
                bool folderWatching = _viewModel.IsFolderWatching;
                _viewModel.StopHandlingWatch();
                _viewModel.StopSummaryWatch();
                _viewModel.StopFolderWatch();

                // When nothing is dirty, the close goes ahead with no prompt and all three watches
                // stay stopped.
                if (!_viewModel.IsDirty) return;

                MessageBoxResult result = MessageBox.Show(
                    Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE,
                    Captions.Default.LBL0002,
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                // Yes saves and then closes, No closes without saving, and Cancel keeps the window
                // open, with its watches started again.
                if (result == MessageBoxResult.Yes)
                {
                    // args.Cancel stays false, so the window closes after saving.
                    _viewModel.SaveData();
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    args.Cancel = true;
                    _viewModel.ResumeWatches(folderWatching);
                }
            };
        }

        #endregion

        #region セル編集の許可/禁止判定

        /// <summary>
        /// ログファイル名が空行（手修正予定行）の編集可否を制御する。
        /// IsPreLogEditable が真のとき、
        /// Flag/親報告ファイル名/機能/ControlNo/備考 の 5 列のみ編集を許可する。
        /// </summary>
        private void LogEntriesDataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Rows with a non-empty log file name are not restricted here.
            if (e.Row.Item is not TimelineLogEntry entry || !entry.IsLogFileNameEmpty)
            {
                return;
            }

            // Columns are matched by SortMemberPath, so a column without a path is never allowed
            // on these rows. For example, a row with an empty log file name and IsPreLogEditable
            // true can edit Remarks but not any other column. With IsPreLogEditable false, every
            // edit on that row is cancelled.
            bool allow = entry.IsPreLogEditable
                         && e.Column.SortMemberPath is "Flag" or "ParentReportFileName" or "FeatureId" or "ControlNo" or "Remarks";

            if (!allow)
            {
                e.Cancel = true;
            }
        }

        #endregion

        #region イベントハンドラー

        // 保存ボタンクリック
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SaveCommand.Execute(null);
        }

        // 更新ボタンクリック
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.RefreshData();
        }

        // 報告書ビューボタンクリック
        private void ShowMdViewerButton_Click(object sender, RoutedEventArgs e)
        {
            DataGridCellInfo currentCell = LogEntriesDataGrid.CurrentCell;

            // 親報告列のセルをクリックした場合: その行の親報告ファイルを優先表示
            if (currentCell.Column is ParentReportFileInputColumn)
            {
                // When the parent name is blank or FindReportFile returns null, control falls
                // through to the selected entry's own report.
                if (currentCell.Item is TimelineLogEntry parentEntry
                    && !string.IsNullOrWhiteSpace(parentEntry.ParentReportFileName))
                {
                    string? parentResolved = TimelineFileService.FindReportFile(
                        parentEntry.ParentReportFileName, _viewModel.ProjectFolderPath);
                    if (parentResolved is not null)
                    {
                        _viewModel.ShowMdViewer(parentResolved);
                        return;
                    }
                }
            }

            TimelineLogEntry? entry = _viewModel.SelectedEntry;
            // A resolved path, which may be null if the file is not found, or null when there is
            // no report name, is handed to ShowMdViewer in either case.
            if (entry is not null && !string.IsNullOrEmpty(entry.ReportFileName))
            {
                string? resolved = TimelineFileService.FindReportFile(
                    entry.ReportFileName, _viewModel.ProjectFolderPath);
                _viewModel.ShowMdViewer(resolved);
            }
            else
            {
                _viewModel.ShowMdViewer(null);
            }
        }

        // 詳細ボタンクリック
        private void ShowDetailButton_Click(object sender, RoutedEventArgs e)
        {
            DataGridCellInfo currentCell = LogEntriesDataGrid.CurrentCell;

            // 親報告列のセルをクリックした場合: 親報告ファイルを優先プレビューする
            if (currentCell.Column is ParentReportFileInputColumn
                && currentCell.Item is TimelineLogEntry parentEntry)
            {
                // The parent cell's row becomes the selection first. If its parent report cannot
                // be opened, ShowDetailCommand then acts on that row.
                _viewModel.SelectedEntry = parentEntry;
                if (TryOpenParentReport(parentEntry))
                {
                    return;
                }
            }

            if (_viewModel.ShowDetailCommand.CanExecute(null))
            {
                _viewModel.ShowDetailCommand.Execute(null);
            }
        }

        // Sortイベントハンドラー: カスタムソートを実行し Header を同期
        private void LogEntriesDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            _viewModel.CommitPendingEdits?.Invoke();
            // Marking the event handled stops the DataGrid's own sort. A column without a
            // SortMemberPath therefore does nothing when clicked.
            e.Handled = true;
            if (string.IsNullOrEmpty(e.Column.SortMemberPath))
            {
                return;
            }

            _viewModel.ApplySort(e.Column.SortMemberPath);

            // クリック毎にCollectionViewを破棄するため、ヘッダーの表示を手動同期する
            foreach (System.Windows.Controls.DataGridColumn column in LogEntriesDataGrid.Columns)
            {
                column.SortDirection = null;
            }

            // Only the clicked column shows an arrow, and its direction comes from the view model
            // after ApplySort.
            e.Column.SortDirection = _viewModel.CurrentSortDirection;
        }

        #endregion

        #region イベントハンドラー (ダブル クリック)

        private void LogEntriesDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                dataGrid.SyncSelectedItemFromCells();
            }
        }

        private void LogEntriesDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                dataGrid.HandlePreviewMouseLeftButtonDown(e);
            }
        }

        private void LogEntriesDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid dataGrid)
            {
                return;
            }

            if (e.OriginalSource is not DependencyObject source)
            {
                return;
            }

            // Double-clicks on headers or blank space find no row and are ignored.
            DataGridRow? row = source.FindVisualParent<DataGridRow>();
            if (row is null)
            {
                return;
            }

            if (row.Item is not TimelineLogEntry entry) return;

            // The row is selected before the column checks, so a double-click on a button or combo
            // box column still selects it.
            _viewModel.SelectedEntry = entry;

            // ボタン・添付ボタン列・コンボボックス列上のダブルクリックはハンドラーで処理しない
            if (source.FindVisualParent<Button>() is not null
                || dataGrid.CurrentColumn is AttachmentButtonColumn
                || dataGrid.CurrentColumn.IsComboBoxColumn())
            {
                return;
            }

            // 親報告列のセルでの単体ダブルクリック: 親報告ファイルを優先プレビューする
            if (source.FindVisualParent<DataGridCell>()?.Column is ParentReportFileInputColumn
                && TryOpenParentReport(entry))
            {
                return;
            }

            if (_viewModel.ShowDetailCommand.CanExecute(null))
            {
                _viewModel.ShowDetailCommand.Execute(null);
            }
        }

        /// <summary>
        /// 行の親報告ファイルを解決して存在する場合はプレビューを開く。
        /// 開いた場合 true、開けない場合 false を返す。
        /// </summary>
        private bool TryOpenParentReport(TimelineLogEntry entry)
        {
            // Returning false lets callers fall back to the detail command. The file must both be
            // named and be flagged as existing.
            if (string.IsNullOrWhiteSpace(entry.ParentReportFileName) || !entry.ParentReportFileExists)
            {
                return false;
            }

            TimelineFileService.OpenReportFile(entry.ParentReportFileName, _viewModel.ProjectFolderPath);
            return true;
        }

        #endregion

        #region コンテキストメニュー制御

        private void LogDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is not DataGrid dataGrid) return;
            // The column header menu is handled first, and the row context menu is set up only
            // when the header handler returns false.
            if (dataGrid.HandleColumnHeaderContextMenu(e, this)) return;
            dataGrid.HandleContextMenuOpening<TimelineLogEntry>(e, DataContext);
        }

        #endregion

        #region コンボボックス制御

        private void LogEntriesDataGrid_PreparingCellForEdit_Flag(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (e.Column is not DataGridTemplateColumn)
            {
                return;
            }

            // For any template column, when the row already has a Flag value, a blank option is
            // put at the top of the list so the value can be cleared. It is skipped if an option
            // with an empty value already exists.
            if (e.Row.Item is TimelineLogEntry entry && !string.IsNullOrEmpty(entry.Flag))
            {
                if (!_viewModel.FlagOptions.Any(f => f.Value == ""))
                {
                    _viewModel.FlagOptions.Insert(0, FlagClearItem);
                    _flagClearItemAdded = true;
                }
            }
        }

        private void LogEntriesDataGrid_CellEditEnding_Flag(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (_flagClearItemAdded)
            {
                // Runs on every edit end, whether the edit was committed or cancelled, so the
                // blank option never stays in the shared list.
                _viewModel.FlagOptions.Remove(FlagClearItem);
                _flagClearItemAdded = false;
            }
        }

        // コンボボックス制御 (KBN_SELECTイベントハンドラー)
        private void KbnComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // Resetting to -1 clears the choice after each change, so the same item can be
                // picked again and raise SelectionChanged again.
                comboBox.SelectedIndex = -1;
            }
        }

        // コンボボックス制御 (フォルダーイベントハンドラー)
        private void FolderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // Same reset as the KBN combo box, so the same folder can be picked again.
                comboBox.SelectedIndex = -1;
            }
        }
        #endregion
    }
}
