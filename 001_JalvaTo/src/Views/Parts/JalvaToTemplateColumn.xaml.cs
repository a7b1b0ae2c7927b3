/*
 * Template column whose SortMemberPath also becomes its clipboard binding, so copying a cell
 * yields the value at the sort path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;


namespace JalvaTo.Views.Parts;

/// <summary>
/// テンプレートカラムを独自に拡張
/// </summary>
/// <remarks>コンストラクター</remarks>
public class JalvaToTemplateColumn() : DataGridTemplateColumn
{
    static JalvaToTemplateColumn()
    {
        // SortMemberPath を辿ってClipboardContentBinding を作成
        SortMemberPathProperty.OverrideMetadata(
            typeof(JalvaToTemplateColumn),
            new FrameworkPropertyMetadata(
                null, (d, e) =>
                {
                    JalvaToTemplateColumn column = (JalvaToTemplateColumn)d;

                    // A null or empty path leaves the previous clipboard binding in place.
                    if (e.NewValue is string sortMemberPath &&
                        !string.IsNullOrEmpty(sortMemberPath))
                        {
                            column.ClipboardContentBinding = new Binding(sortMemberPath);
                    }}));
    }
}
