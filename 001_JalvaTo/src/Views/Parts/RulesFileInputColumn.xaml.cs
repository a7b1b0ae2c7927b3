/*
 * Grid column for a harness row's rules file: the name is shown in red when RulesFileExists is
 * false, and edit mode puts a browse button beside a text box. Browsing needs a string
 * ProjectFolderPath on the window's view model and a harness folder beneath it; a missing harness
 * folder brings a warning instead of the dialog. The chosen file is stored as its name with its
 * last two extensions removed.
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
using JalvaTo.Tools;


namespace JalvaTo.Views.Parts;

/// <summary>
/// ルールファイル入力カラム
/// </summary>
public class RulesFileInputColumn : DataGridColumn
{
    public RulesFileInputColumn()
    {
        ClipboardContentBinding = new Binding(nameof(HarnessWbsEntity.RulesFile));
    }

    protected override FrameworkElement GenerateElement(
        DataGridCell cell, object dataItem)
    {
        var textBlock = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // OneWay; the value changes only through the text box or the dialog.
        textBlock.SetBinding(TextBlock.TextProperty, new Binding(nameof(HarnessWbsEntity.RulesFile))
        {
            Mode = BindingMode.OneWay
        });
        var trigger = new DataTrigger
        {
            Binding = new Binding(nameof(HarnessWbsEntity.RulesFileExists)),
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
        // Each keystroke is written to the row at once.
        textBox.SetBinding(TextBox.TextProperty, new Binding(nameof(HarnessWbsEntity.RulesFile))
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        });

        Button button = new()
        {
            Content = Captions.Default.LBL9038,
            Width = 24,
            Padding = new(0),
        };
        button.Click += OnBrowseButtonClick;

        DockPanel panel = new();
        DockPanel.SetDock(button, Dock.Right);
        panel.Children.Add(button);
        panel.Children.Add(textBox);

        return panel;
    }

    private static void OnBrowseButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.DataContext is not HarnessWbsEntity entity) return;

        var window = Window.GetWindow(element);
        var vm = window?.DataContext;
        PropertyInfo? projectFolderPathProp = vm?.GetType().GetProperty("ProjectFolderPath");
        // Found by name through reflection; without a non-empty string ProjectFolderPath the click
        // does nothing.
        if (projectFolderPathProp?.GetValue(vm) is not string projectFolderPath) return;
        if (string.IsNullOrEmpty(projectFolderPath)) return;

        var harnessFolder = Path.Combine(projectFolderPath, "harness");
        if (!Directory.Exists(harnessFolder))
        {
            // The dialog is not opened when the folder is missing, and the message names the path
            // that was looked for.
            MessageBox.Show(
                string.Format(Messages.MSG_FILE_NOT_FOUND, harnessFolder),
                Captions.Default.LBL0006,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        OpenFileDialog dialog = new()
        {
            InitialDirectory = harnessFolder,
            Filter = "Code files (*.rule.md)|*.rule.md|All files (*.*)|*.*",
            CheckFileExists = true,
        };

        if (dialog.ShowDialog() == true)
            {
                // Two extensions are stripped: "name.rule.md" becomes "name.rule" and then "name";
                // a plain "name.md" also ends as "name".
                entity.RulesFile = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(dialog.FileName));
        }
    }
}
