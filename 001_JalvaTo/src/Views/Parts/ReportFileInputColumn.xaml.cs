/*
 * Grid column for a row's report file that shows the name in red when the row says the file is
 * missing, and in edit mode puts a browse button beside a text box. Rows are handled through
 * IReportFileEntity, and picking the file is left to TimelineFileService.BrowseReportFile with the
 * project folder read from the window's view model.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

using Microsoft.Win32;
using JalvaTo.Entities;
using JalvaTo.Services.Common;
using JalvaTo.Tools;


namespace JalvaTo.Views.Parts;

/// <summary>
/// 成果物ファイル入力カラム
/// </summary>
public class ReportFileInputColumn : DataGridColumn
{
    public ReportFileInputColumn()
    {
        ClipboardContentBinding = new Binding(nameof(IReportFileEntity.ReportFile));
    }

    protected override FrameworkElement GenerateElement(
        DataGridCell cell, object dataItem)
    {
        var textBlock = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        textBlock.SetBinding(TextBlock.TextProperty, new Binding(nameof(IReportFileEntity.ReportFile))
        {
            Mode = BindingMode.OneWay
        });
        // The path is resolved by name on the row object, so it applies to any row type that has a
        // ReportFileExists property.
        var trigger = new DataTrigger
        {
            Binding = new Binding(nameof(RevisionDetailEntity.ReportFileExists)),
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
        // Typed text reaches the row on every change, not only when focus leaves.
        textBox.SetBinding(TextBox.TextProperty, new Binding(nameof(IReportFileEntity.ReportFile))
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });

        Button button = new()
        {
            Content = Captions.Default.LBL9038,
            Width = 24,
            Padding = new(0),
        };
        button.Click += OnBrowseButtonClick;

        DockPanel panel = new();
        // Docked right and added before the text box, so the text box takes the remaining width.
        DockPanel.SetDock(button, Dock.Right);
        panel.Children.Add(button);
        panel.Children.Add(textBox);

        return panel;
    }

    private static void OnBrowseButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.DataContext is not IReportFileEntity entity) return;

        var window = Window.GetWindow(element);
        var vm = window?.DataContext;
        // Looked up by name through reflection; a view model without a string ProjectFolderPath,
        // or with an empty one, makes the click do nothing.
        PropertyInfo? projectFolderPathProp = vm?.GetType().GetProperty("ProjectFolderPath");
        if (projectFolderPathProp?.GetValue(vm) is not string projectFolderPath) return;
        if (string.IsNullOrEmpty(projectFolderPath)) return;

        TimelineFileService.BrowseReportFile(entity, projectFolderPath);
    }
}
