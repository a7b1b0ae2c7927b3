/*
 * Extension methods and one attached property that adjust how a WPF DataGrid behaves. A left-click
 * starts editing in one step, and a click on a check box toggles it; editors are found after
 * BeginEdit by queuing work first at Input and then at Background dispatcher priority. Other
 * members handle the row and column-header context menus and the column-width dialog, track edits
 * for change callbacks, fix star and Auto column widths to pixels, and copy the view's sort state
 * onto the column arrows. FixStarColumns, FixStarColumnOnLoaded, RefreshFixedStarWidths and
 * ShowColumnWidthDialog share FixedStarColumns, a per-grid record of each column's width from
 * before it was first fixed.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using JalvaTo.Entities;
using JalvaTo.Services.Common;
using JalvaTo.Views;

namespace JalvaTo.Tools;

/// <summary>
/// <see cref="DataGrid"/>の共通ハンドラメソッドを拡張メソッドとして提供する静的クラス。
/// プレビュー時のクリックハンドリング、ComboBox列判定、
/// 選択行の同期、コンテキストメニューの処理を集約している。
/// </summary>
public static class DataGridExtensions
{
    /// <summary>
    /// プレビュー時のマウスダウンイベント処理を行う拡張メソッド。
    /// ReadOnly列・CheckBox列・その他の列それぞれの編集動作を実行し、
    /// CheckBox切替時にコールバックを呼び出す。
    /// </summary>
    /// <param name="dg">対象のDataGrid</param>
    /// <param name="e">マウスボタンイベント引数</param>
    /// <param name="onToggle">CheckBoxの値変更後に呼び出されるコールバック（nullable）</param>
    public static void HandlePreviewMouseLeftButtonDown(this DataGrid dg, MouseButtonEventArgs e, Action? onToggle = null)
    {
        // The search walks up from the clicked element to its cell. A click inside a cell that is
        // already editing is left to that editor.
        var cell = VisualTreeHelperExtensions.FindVisualParent<DataGridCell>(e.OriginalSource as DependencyObject);
        if (cell == null || cell.IsEditing || cell.Column == null)
            return;

        // Commits any pending row edit before acting on the new click, so a value typed elsewhere
        // reaches its item before focus moves.
        dg.CommitEdit(DataGridEditingUnit.Row, true);

        if (cell.Column.IsReadOnly)
        {
            var tb = VisualTreeHelperExtensions.FindVisualChild<TextBox>(cell);
            if (tb != null)
            {
                // Read-only cell with a TextBox: the focus and select-all are queued at Input
                // priority so they run after the current mouse event has been processed.
                dg.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    tb.Focus();
                    tb.SelectAll();
                });
                return;
            }
            // A read-only cell without a TextBox only takes focus.
            cell.Focus();
            return;
        }

        // A cell counts as a check-box cell if its column is a DataGridCheckBoxColumn, or if the
        // click landed inside a CheckBox in any other column type, such as a template column.
        var isCheckBoxCell = cell.Column is DataGridCheckBoxColumn
            || (e.OriginalSource is DependencyObject source && VisualTreeHelperExtensions.FindVisualParent<CheckBox>(source) != null);
        if (isCheckBoxCell)
        {
            // Marking the event handled stops the default click handling, so the toggle happens
            // only once, in the queued code below.
            e.Handled = true;
            dg.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                // The grid and cell state is checked again here because it may have changed
                // between the click and this queued call.
                if (dg.IsReadOnly || cell.Column.IsReadOnly || cell.IsEditing)
                    return;
                dg.BeginEdit();
                // Background runs after Input, so BeginEdit has already built the editing element
                // and the CheckBox found is the editing one.
                dg.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    var cb = VisualTreeHelperExtensions.FindVisualChild<CheckBox>(cell);
                    if (cb != null)
                    {
                        // IsChecked is a nullable bool, so a null value stays null after the
                        // negation. onToggle runs before the row is committed.
                        cb.IsChecked = !cb.IsChecked;
                        onToggle?.Invoke();
                        dg.CommitEdit(DataGridEditingUnit.Row, true);
                        cb.Focus();
                        Keyboard.Focus(cb);
                    }
                });
            });
            return;
        }

        // For all other editable columns, the same two-step queue is used: begin the edit, then
        // focus the editor once it exists.
        dg.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (dg.IsReadOnly || cell.Column.IsReadOnly || cell.IsEditing)
                return;
            dg.BeginEdit();
            dg.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // If the cell holds both a TextBox and a ComboBox, the TextBox is chosen.
                var control = (DependencyObject?)VisualTreeHelperExtensions.FindVisualChild<TextBox>(cell)
                    ?? VisualTreeHelperExtensions.FindVisualChild<ComboBox>(cell);
                if (control is TextBox tb)
                {
                    tb.Focus();
                    Keyboard.Focus(tb);
                    tb.SelectAll();
                }
                else if (control is ComboBox cbx)
                {
                    cbx.Focus();
                    Keyboard.Focus(cbx);
                }
            });
        });
    }

    /// <summary>
    /// 指定したDataGridColumnが、編集用テンプレート(CellEditingTemplate)を持つDataGridTemplateColumnかを判定する静的メソッド
    /// </summary>
    /// <param name="column">DataGridColumn</param>
    /// <returns>CellEditingTemplateを持つDataGridTemplateColumnの場合はtrue</returns>
    public static bool IsComboBoxColumn(this DataGridColumn column)
    {
        // Any template column with an editing template passes this check, whatever the template
        // contains. IsCheckBoxOrComboBoxCell instead loads the template and checks its type.
        return column is DataGridTemplateColumn tc && tc.CellEditingTemplate != null;
    }

    /// <summary>
    /// 指定したマウスイベントの位置がCheckBox列またはComboBox列かを判定する
    /// </summary>
    /// <param name="dg">対象のDataGrid</param>
    /// <param name="e">マウスボタンイベント引数</param>
    /// <returns>CheckBox列またはComboBox列の場合はtrue</returns>
    public static bool IsCheckBoxOrComboBoxCell(this DataGrid dg, MouseButtonEventArgs e)
    {
        // A null or non-visual source returns false.
        var element = e.OriginalSource as DependencyObject;
        if (element == null)
            return false;

        // The checks run in order (check box, then combo box, then the template column of the
        // cell), and the first match returns true.
        if (VisualTreeHelperExtensions.FindVisualParent<CheckBox>(element) != null)
            return true;

        if (VisualTreeHelperExtensions.FindVisualParent<ComboBox>(element) != null)
            return true;

        // This checks the column of the cell under the mouse. LoadContent builds a new instance of
        // the template on each call, only so its root type can be inspected.
        if (VisualTreeHelperExtensions.FindVisualParent<DataGridCell>(element)?.Column is DataGridTemplateColumn tc && tc.CellEditingTemplate is DataTemplate dt
            && dt.LoadContent() is ComboBox)
            return true;

        return false;
    }

    /// <summary>
    /// DataGridのSelectedCellsに基づいてSelectedItemを同期する拡張メソッド。
    /// PreviewMouseLeftButtonUpなどのハンドラ内で選択行のViewModel参照を同期する際に使用する。
    /// </summary>
    /// <param name="dg">対象のDataGrid</param>
    public static void SyncSelectedItemFromCells(this DataGrid dg)
    {
        // With no selected cells nothing changes. Otherwise the item of the first entry in
        // SelectedCells becomes SelectedItem, assigned only when it is a different object.
        if (dg.SelectedCells.Count > 0)
        {
            var item = dg.SelectedCells[0].Item;
            if (ReferenceEquals(dg.SelectedItem, item) == false)
                dg.SelectedItem = item;
        }
    }

    /// <summary>
    /// DataGridの右クリックContextMenuOpeningイベントを処理する拡張メソッド。
    /// 編集をコミットし、右クリックした行をSelectedItemに設定してから行のContextMenuのDataContextを設定する。
    /// </summary>
    /// <typeparam name="T">選択対象のViewModel型</typeparam>
    /// <param name="dg">対象のDataGrid</param>
    /// <param name="e">コンテキストメニューイベント引数</param>
    /// <param name="viewModelDataContext">ContextMenuのDataContextとして使用するViewModelのDataContext</param>
    public static void HandleContextMenuOpening<T>(this DataGrid dg, ContextMenuEventArgs e, object viewModelDataContext)
        where T : class
    {
        // Commits the current edit before the selection moves to the right-clicked row.
        dg.CommitEdit(DataGridEditingUnit.Row, true);
        var row = VisualTreeHelperExtensions.FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
        // Rows whose item is not of type T leave the selection as it is.
        var selectedItem = row?.Item as T;
        if (selectedItem != null)
        {
            dg.SelectedItem = selectedItem;
        }
        if (row?.ContextMenu != null)
        {
            // The menu is given the view model as its DataContext in place of the row item, so its
            // bindings resolve against the view model.
            row.ContextMenu.DataContext = viewModelDataContext;
        }
    }

    /// <summary>
    /// ColumnHeaderのContextMenuOpeningでカラム幅ダイアログを開く（XAMLイベントから直接呼ぶ用）
    /// </summary>
    /// <param name="dg">対象のDataGrid</param>
    /// <param name="e">コンテキストメニューイベント引数</param>
    /// <param name="owner">オーナーウィンドウ（nullの場合はMainWindow）</param>
    /// <returns>カラムヘッダーの右クリックだった場合はtrue</returns>
    public static bool HandleColumnHeaderContextMenu(this DataGrid dg, ContextMenuEventArgs e, Window? owner = null)
    {
        var source = e.OriginalSource as DependencyObject;
        // Right-clicks outside a column header return false and leave the event unhandled, so the
        // normal menu can open.
        var header = source == null ? null : VisualTreeHelperExtensions.FindVisualParent<DataGridColumnHeader>(source);
        if (header?.Column == null)
            return false;

        e.Handled = true;

        var column = header.Column;
        // A new one-item menu is built on each call and opened directly. Marking the event handled
        // keeps any other menu from opening.
        var menu = new ContextMenu();
        var item = new System.Windows.Controls.MenuItem { Header = Captions.Default.LBL9034 };
        item.Click += (_, _) =>
        {
            ShowColumnWidthDialog(dg, column, owner);
        };
        menu.Items.Add(item);
        menu.IsOpen = true;
        return true;
    }

    /// <summary>
    /// DataGridのContextMenuOpeningイベントを購読し、ColumnHeader右クリック時にカラム幅変更ダイアログを表示する拡張メソッド。
    /// コンストラクタで呼び出すだけで有効化する。
    /// </summary>
    /// <param name="dg">対象のDataGrid</param>
    /// <param name="owner">オーナーウィンドウ（nullの場合はMainWindow）</param>
    public static void EnableColumnHeaderContextMenu(this DataGrid dg, Window? owner = null)
    {
        // Unlike HandleColumnHeaderContextMenu, this opens the dialog directly with no menu. Each
        // call adds another handler to the grid.
        dg.ContextMenuOpening += (_, e) =>
        {
            var source = e.OriginalSource as DependencyObject;
            var header = source == null ? null : VisualTreeHelperExtensions.FindVisualParent<DataGridColumnHeader>(source);
            if (header?.Column == null)
                return;

            e.Handled = true;

            ShowColumnWidthDialog(dg, header.Column, owner);
        };
    }

    private static void ShowColumnWidthDialog(DataGrid dg, DataGridColumn column, Window? owner)
    {
        // With no owner given, the application's main window becomes the owner.
        var dialog = new D15_DataGridColumnWidthDialog(column)
        {
            Owner = owner ?? Application.Current.MainWindow,
        };
        dialog.Closed += (_, _) => dg.ContextMenu = null;
        dialog.ShowDialog();

        // ShowDialog blocks until the dialog closes. The width is applied only on OK with a
        // non-null ResultWidth. Removing the column from FixedStarColumns stops
        // RefreshFixedStarWidths from putting back its old star width over the user's choice.
        if (dialog.DialogResult == true && dialog.ResultWidth != null)
        {
            column.Width = D15_DataGridColumnWidthDialog.ParseWidth(dialog.ResultWidth);
            if (FixedStarColumns.TryGetValue(dg, out var starFixed))
            {
                starFixed.Remove(column);
            }
        }
    }

    /// <summary>
    /// DataGridの編集終了時変更追跡を行う拡張メソッド。
    /// PreparingCellForEditで元値を記録し、編集終了時に変更検知してonChanged/onCommittingコールバックを呼び出す。
    /// changeDetection=falseの場合は変更検知をスキップし、常にonChangedを呼び出す（旧ActionRegist互換モード）。
    /// </summary>
    /// <param name="dg">対象のDataGrid</param>
    /// <param name="onChanged">変更検知時に呼び出すコールバック（nullable）</param>
    /// <param name="onCommitting">CellEditEnding時に呼び出すコールバック（Committing）</param>
    /// <param name="changeDetection">変更検知を行うか（falseなら常にonChangedを呼ぶ旧ActionRegist互換）</param>
    public static void EnableEditTracking(this DataGrid dg, Action? onChanged = null, Action<DataGridCellEditEndingEventArgs>? onCommitting = null, bool changeDetection = true)
    {
        // Holds the editor's text at edit start, keyed by row item and column; null when
        // changeDetection is false. A later edit of the same cell overwrites its entry.
        var originalValues = changeDetection
            ? new System.Collections.Generic.Dictionary<(object, DataGridColumn), string>()
            : null;

        dg.PreparingCellForEdit += (_, e) =>
        {
            if (originalValues != null)
            {
                var key = (e.Row.Item, e.Column);
                originalValues[key] = EditingValueHelper.GetEditingElementValue(e.EditingElement);
            }
        };

        dg.CellEditEnding += (_, e) =>
        {
            // Cancelled edits call neither callback.
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            // Runs before the comparison, so the comparison sees whatever value this leaves in the
            // editor.
            EditingValueHelper.TrimEditingElement(e.EditingElement);

            bool changed;
            if (changeDetection && originalValues != null)
            {
                var key = (e.Row.Item, e.Column);
                // If no original value was recorded for this key, the edit counts as unchanged.
                // For example, opening "abc" and committing "abc" calls no onChanged.
                changed = originalValues.TryGetValue(key, out var orig)
                    && EditingValueHelper.HasEditingValueChanged(e.EditingElement, orig);
            }
            else
            {
                changed = true;
            }

            if (changed)
            {
                onChanged?.Invoke();
            }

            // onCommitting runs on every commit, whether or not a change was found.
            onCommitting?.Invoke(e);
        };
    }

    /// <summary>
    /// Loaded 時に星(*)幅・Auto幅カラムをピクセル固定に変換する添付プロパティ
    /// </summary>
    public static readonly DependencyProperty FixStarColumnWidthOnLoadProperty =
        DependencyProperty.RegisterAttached(
            "FixStarColumnWidthOnLoad",
            typeof(bool),
            typeof(DataGridExtensions),
            new PropertyMetadata(false, OnFixStarColumnWidthOnLoadChanged));

    /// <summary>
    /// FixStarColumnWidthOnLoad 添付プロパティの設定
    /// </summary>
    /// <param name="element">対象のDataGrid</param>
    /// <param name="value">設定値</param>
    public static void SetFixStarColumnWidthOnLoad(DataGrid element, bool value)
    {
        element.SetValue(FixStarColumnWidthOnLoadProperty, value);
    }

    /// <summary>
    /// FixStarColumnWidthOnLoad 添付プロパティの取得
    /// </summary>
    /// <param name="element">対象のDataGrid</param>
    /// <returns>設定値</returns>
    public static bool GetFixStarColumnWidthOnLoad(DataGrid element)
    {
        return (bool)element.GetValue(FixStarColumnWidthOnLoadProperty);
    }

    /// <summary>
    /// FixStarColumnWidthOnLoad プロパティ変更時に呼ばれる静的メソッド
    /// </summary>
    private static void OnFixStarColumnWidthOnLoadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a true value subscribes. Setting false later does not unsubscribe, and each true
        // value adds another Loaded handler.
        if (d is DataGrid dg && (bool)e.NewValue)
        {
            dg.Loaded += FixStarColumnOnLoaded;
        }
    }

    /// <summary>
    /// Loaded 時に星(*)幅カラムをピクセル固定に変換する静的メソッド
    /// </summary>
    private static void FixStarColumnOnLoaded(object sender, RoutedEventArgs e)
    {
        var dg = (DataGrid)sender;
        // Queued at Background so layout has run and ActualWidth holds the rendered widths.
        dg.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            FixStarColumns(dg);
        });
    }

    /// <summary>
    /// A weak table, so each grid's entry lives only as long as the grid. It maps each column to
    /// its width from before the first fixing.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, Dictionary<DataGridColumn, DataGridLength>> FixedStarColumns = new();

    private static void FixStarColumns(DataGrid dg)
    {
        var fixedMap = FixedStarColumns.GetOrCreateValue(dg);
        foreach (var column in dg.Columns)
        {
            // Pixel-width columns are skipped. Columns with no rendered width yet (ActualWidth of
            // 0) are skipped so they are not fixed at zero.
            if (column.Width.UnitType is not (DataGridLengthUnitType.Star or DataGridLengthUnitType.Auto))
                continue;
            if (column.ActualWidth <= 0)
                continue;

            // Only the first width is kept. For example, a "2*" column rendered at 300 px stores
            // 2* and becomes 300 px wide.
            if (!fixedMap.ContainsKey(column))
            {
                fixedMap[column] = column.Width;
            }
            column.Width = new DataGridLength(column.ActualWidth);
        }
    }

    /// <summary>
    /// FixedStarColumns に記録したカラムを、記録した元の幅に戻して再固定する。
    /// ItemsSource 差替え後に列幅がリセットされる問題の対応に使用する。
    /// FixedStarColumns が空の場合は Dispatcher 経由で初回固定を試みる。
    /// </summary>
    /// <param name="dg">対象の DataGrid</param>
    public static void RefreshFixedStarWidths(this DataGrid dg)
    {
        // With nothing recorded yet, this only queues a first fixing pass.
        if (!FixedStarColumns.TryGetValue(dg, out var fixedMap) || fixedMap.Count == 0)
        {
            dg.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                FixStarColumns(dg);
            });
            return;
        }

        // Puts back the recorded star or Auto widths of columns still in the grid so layout sizes
        // them again, then fixes them again after layout.
        foreach (var (column, savedWidth) in fixedMap)
        {
            if (dg.Columns.Contains(column))
            {
                column.Width = savedWidth;
            }
        }
        dg.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            FixStarColumns(dg);
        });
    }

    /// <summary>
    /// 全カラムの SortDirection プロパティをnullにリセットする
    /// CollectionView.SortDescriptions はユーザークリック時に自動更新されるが、
    /// Column.SortDirection プロパティは Column.Sort() メソッド経由でのみ更新されるため、
    /// バインドされたソートではこのメソッドで手動リセットが必要
    /// </summary>
    /// <param name="dg">対象のDataGrid</param>
    public static void ClearSortDirections(this DataGrid dg)
    {
        foreach (var column in dg.Columns)
            column.SortDirection = null;
    }

    /// <summary>
    /// CollectionView の SortDescriptions 変更時に Column.SortDirection を自動同期する（初回ロード用）
    /// </summary>
    /// <param name="dg">対象のDataGrid</param>
    public static void EnableAutoSortDirectionSync(this DataGrid dg)
    {
        // Returns early when ItemsSource is null. The handler stays bound to the view of the
        // current ItemsSource.
        var view = CollectionViewSource.GetDefaultView(dg.ItemsSource);
        if (view == null)
            return;

        ((INotifyCollectionChanged)view.SortDescriptions).CollectionChanged += (_, _) =>
        {
            SyncSortDirectionFromView(dg, view);
        };

        // Syncs once at once, so sorting set before this call shows too.
        SyncSortDirectionFromView(dg, view);
    }

    private static void SyncSortDirectionFromView(DataGrid dg, ICollectionView view)
    {
        foreach (var column in dg.Columns)
        {
            SortDescription? sd = null;
            // The first SortDescription whose property equals the column's SortMemberPath wins.
            // Columns with no match get null, which clears their arrow; sorting by Name ascending
            // marks only the Name column.
            foreach (var s in view.SortDescriptions)
            {
                if (s.PropertyName == column.SortMemberPath)
                {
                    sd = s;
                    break;
                }
            }
            column.SortDirection = sd?.Direction;
        }
    }
}
