/*
 * Read-only column that shows each row's RowNo through RowNoConverter, both on screen and when
 * cells are copied, and sorts by RowNo.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using JalvaTo.Converters;
using JalvaTo.Tools;


namespace JalvaTo.Views.Parts
{
    /// <summary>
    /// 行ナンバーを表示する DataGridColumn
    /// </summary>
    public class RowNoColumn : DataGridColumn
    {
        public RowNoColumn()
        {
            Header = Captions.Default.LBL0140;
            SortMemberPath = "RowNo";
            Width = DataGridLength.Auto;
            MinWidth = 35;

            IsReadOnly = true;
            // An explicit empty cell style keeps any implicit DataGridCell style from applying to
            // this column.
            CellStyle = new Style(typeof(DataGridCell));
            ClipboardContentBinding = new Binding("RowNo")
            {
                Converter = new RowNoConverter(),
            };
        }

        protected override FrameworkElement GenerateElement(
            DataGridCell cell, object dataItem)
        {
            TextBlock textBlock = new()
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            textBlock.SetBinding(TextBlock.TextProperty, new Binding("RowNo")
            {
                Converter = new RowNoConverter(),
            });

            return textBlock;
        }

        protected override FrameworkElement GenerateEditingElement(
            DataGridCell cell, object dataItem)
        {
            // Editing shows the same text block, so the number cannot be changed even when the
            // cell enters edit mode.
            return GenerateElement(cell, dataItem);
        }
    }
}
