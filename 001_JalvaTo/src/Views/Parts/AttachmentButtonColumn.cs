/*
 * DataGrid column that shows a small borderless icon button in every row. The icon comes from the
 * row's AttachmentCount through a converter, and the tooltip is bound to a caption. A click opens
 * the attachment dialog for the row's TimelineLogEntry. The project folder is read by reflection
 * from the owning window's DataContext, and after the modal dialog closes AttachmentCount is
 * reread from TimelineAttachmentManager. Edit mode shows the same button.
 */
using JalvaTo.Converters;
using JalvaTo.Models;
using JalvaTo.Tools;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace JalvaTo.Views.Parts;

/// <summary>添付ファイルアイコンボタンを表示するDataGridカラム。</summary>
public class AttachmentButtonColumn : DataGridColumn
{
    public AttachmentButtonColumn()
    {
        // Copying cells from this column puts the attachment count on the clipboard, not the
        // button.
        ClipboardContentBinding = new Binding("AttachmentCount");
    }

    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        // With Focusable off, a click does not take focus from the grid's current cell.
        var button = new Button
        {
            Width = 24,
            Height = 20,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Focusable = false
        };
        var image = new Image
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0)
        };
        // One-way binding to the row's AttachmentCount; the converter turns the count into an
        // image source.
        image.SetBinding(Image.SourceProperty, new Binding("AttachmentCount")
        {
            Converter = new AttachmentCountToImageConverter(),
            Mode = BindingMode.OneWay
        });
        button.Content = image;
        // Source is set to Captions.Default, so the tooltip reads the caption object rather than
        // the row item.
        button.SetBinding(FrameworkElement.ToolTipProperty, new Binding("LBL0274")
        {
            Source = Captions.Default,
            Mode = BindingMode.OneWay
        });
        // ボタン自身の DataContext が行の TimelineLogEntry。
        button.Click += OnAttachButtonClick;
        return button;
    }

    protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
    {
        // Returning the same button keeps the cell looking the same and still clickable while in
        // edit mode.
        return GenerateElement(cell, dataItem);
    }

    private static void OnAttachButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.DataContext is not Entities.TimelineLogEntry entry) return;
        // Entries with no report file name do nothing.
        if (string.IsNullOrEmpty(entry.ReportFileName)) return;

        // GetWindow でボタンから所属ウィンドウを辿る
        var window = Window.GetWindow(element);
        // Reflection lets any window work whose DataContext has a ProjectFolderPath property. If
        // the window, property or value is missing, or the value is not a string, the path is null
        // and the click ends quietly.
        var info = window?.DataContext?.GetType().GetProperty("ProjectFolderPath");
        var projectFolderPath = info?.GetValue(window!.DataContext) as string;
        if (string.IsNullOrEmpty(projectFolderPath)) return;

        var dlg = new D19_AttachmentDialog(projectFolderPath, entry.ReportFileName)
        {
            Owner = window
        };
        // ShowDialog blocks until the dialog closes, so the count below is read after any
        // attachments were added or removed.
        dlg.ShowDialog();

        // The count is recomputed from the folder and file name rather than taken from the dialog.
        entry.AttachmentCount = TimelineAttachmentManager.GetAttachmentCount(projectFolderPath, entry.ReportFileName);
    }
}
