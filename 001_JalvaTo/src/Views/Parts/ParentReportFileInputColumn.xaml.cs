/*
 * Grid column for a timeline log entry's parent report file name: the name is shown in red when
 * the entry reports the file missing, and edit mode offers a text box plus a browse button. The
 * button finds the project folder by asking the window's view model, through reflection, for a
 * string ProjectFolderPath, then stores only the chosen file's name.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

using Microsoft.Win32;
using JalvaTo.Entities;


namespace JalvaTo.Views.Parts;

/// <summary>
/// 親レポートファイル入力カラム
/// </summary>
public class ParentReportFileInputColumn : DataGridColumn
{
    public ParentReportFileInputColumn()
    {
        ClipboardContentBinding = new Binding(nameof(TimelineLogEntry.ParentReportFileName));
    }

    protected override FrameworkElement GenerateElement(
        DataGridCell cell, object dataItem)
    {
        var textBlock = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // OneWay: the display cell never writes back; edits go through the text box or the dialog.
        textBlock.SetBinding(TextBlock.TextProperty, new Binding(nameof(TimelineLogEntry.ParentReportFileName))
        {
            Mode = BindingMode.OneWay
        });
        // Turns the text red only when ParentReportFileExists is false.
        var trigger = new DataTrigger
        {
            Binding = new Binding(nameof(TimelineLogEntry.ParentReportFileExists)),
            Value = false,
        };
        trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.Red));
        textBlock.Style = new Style(typeof(TextBlock))
        {
            Triggers = { trigger }
        };

        return textBlock;
    }

    protected override FrameworkElement GenerateEditingElement(
        DataGridCell cell, object dataItem)
    {
        var textBox = new TextBox
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Each keystroke updates the entry, not only the loss of focus.
        textBox.SetBinding(TextBox.TextProperty, new Binding(nameof(TimelineLogEntry.ParentReportFileName))
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });

        Button button = new()
        {
            Content = "...",
            Width = 24,
            Padding = new(0),
        };
        button.Click += OnBrowseButtonClick;

        DockPanel panel = new();
        // The button is docked right and added first, so the text box, added last, fills the
        // remaining width.
        DockPanel.SetDock(button, Dock.Right);
        panel.Children.Add(button);
        panel.Children.Add(textBox);

        return panel;
    }

    private static void OnBrowseButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.DataContext is not TimelineLogEntry entity) return;

        var window = Window.GetWindow(element);
        var vm = window?.DataContext;
        // Any view model with a string ProjectFolderPath works; without one, or with an empty
        // value, the click does nothing.
        PropertyInfo? projectFolderPathProp = vm?.GetType().GetProperty("ProjectFolderPath");
        if (projectFolderPathProp?.GetValue(vm) is not string projectFolderPath) return;
        if (string.IsNullOrEmpty(projectFolderPath)) return;

        OpenFileDialog dialog = new()
        {
            InitialDirectory = Path.Combine(projectFolderPath, "timeline", "done"),
            Filter = "Markdown files (*.md)|*.md|All files (*.*)|*.*",
            CheckFileExists = true,
        };

        if (dialog.ShowDialog() == true)
            {
                // Only the file name is stored, without its folder.
                entity.ParentReportFileName = Path.GetFileName(dialog.FileName);
        }
    }
}
