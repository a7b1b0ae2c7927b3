/*
 * Checkbox column for the data grids that uses the application's EditableDataGridCell style and
 * can show a tooltip on its header. Setting ToolTip to a string builds a sealed header style
 * carrying that tooltip; the column remembers that style so it can tell it apart from a
 * HeaderStyle set by the user, which it never replaces.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


namespace JalvaTo.Views.Parts;

/// <summary>
/// データグリッドで使うチェックボックスカラム
/// </summary>
public class JalvaToCheckBoxColumn : DataGridCheckBoxColumn
{
    /// <summary>
    /// ヘッダーに表示するツールチップ設定用プロパティ
    /// </summary>
    public static readonly DependencyProperty ToolTipProperty =
        DependencyProperty.Register(
            nameof(ToolTip),
            typeof(object),
            typeof(JalvaToCheckBoxColumn),
            new PropertyMetadata(null, OnToolTipChanged));

    // --------------------------------------------------
    /// <summary>
    /// ヘッダーに表示するツールチッププロパティ
    /// </summary>
    public object? ToolTip
    {
        get => GetValue(ToolTipProperty);
        set => SetValue(ToolTipProperty, value);
    }
    // --------------------------------------------------
    /// <summary>
    /// コンストラクター
    /// </summary>
    public JalvaToCheckBoxColumn()
    {
        // アプリケーションリソースから EditableDataGridCell を借用
        if (Application.Current?.TryFindResource("EditableDataGridCell") is Style style)
            {
                // With no running application or no such resource, the grid's default cell style
                // stays in use.
                CellStyle = style;
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// ToolTip プロパティ変更時のコールバック
    /// </summary>
    private static void OnToolTipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is JalvaToCheckBoxColumn column)
            {
                // Every change, including one back to null, rebuilds or clears the header style.
                column.RegenerateHeaderStyle();
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// ToolTip から自動生成する HeaderStyle 参照用
    /// </summary>
    private Style? _generatedHeaderStyle;
    // --------------------------------------------------
    /// <summary>
    /// HeaderStyle を ToolTip から再生成
    /// </summary>
    private void RegenerateHeaderStyle()
    {
        // 利用者が HeaderStyle を明示していたら何もしない
        if (HeaderStyle is not null && HeaderStyle != _generatedHeaderStyle)
            {
                // Reference equality with the remembered style shows the current HeaderStyle was
                // made here and may be replaced; a null HeaderStyle may always be filled.
                return;
        }

        // ToolTip が文字列でなければスタイル生成できない
        if (ToolTip is not string tooltip)
            {
                // Null and any non-string value clear the generated style along with HeaderStyle.
                _generatedHeaderStyle = null;
                HeaderStyle = null;
                return;
        }

        // DataGridColumnHeader に ToolTip を設定したスタイルを生成
        Style headerStyle = new(typeof(DataGridColumnHeader));
        headerStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, tooltip));
        headerStyle.Seal();

        // Remembered before assignment so the next regeneration recognizes this style as its own.
        _generatedHeaderStyle = headerStyle;
        HeaderStyle = headerStyle;
    }
    // --------------------------------------------------
}
