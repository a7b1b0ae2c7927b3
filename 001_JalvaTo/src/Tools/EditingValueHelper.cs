using System.Windows;
using System.Windows.Controls;

namespace JalvaTo.Tools;

/// <summary>
/// Reads and trims the value in a grid cell's editing element, for edit change tracking.
/// Handles a TextBox, CheckBox or ComboBox editor, and an element that holds one of them, such
/// as a template column's content or a panel of a button and a TextBox.
/// </summary>
public static class EditingValueHelper
{
    /// <summary>
    /// Returns the editing value as text: the TextBox text, the CheckBox state, or the ComboBox
    /// selected value (its text when nothing is selected). Empty when no editor is found.
    /// </summary>
    public static string GetEditingElementValue(FrameworkElement element)
    {
        return FindEditor(element) switch
        {
            TextBox textBox => textBox.Text ?? string.Empty,
            CheckBox checkBox => checkBox.IsChecked?.ToString() ?? string.Empty,
            ComboBox comboBox => comboBox.SelectedValue?.ToString() ?? comboBox.Text ?? string.Empty,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Trims the text of a TextBox editor. Other editors are left alone.
    /// </summary>
    public static void TrimEditingElement(FrameworkElement element)
    {
        if (FindEditor(element) is TextBox textBox && textBox.Text != null)
        {
            var trimmed = textBox.Text.Trim();
            if (trimmed != textBox.Text)
                textBox.Text = trimmed;
        }
    }

    /// <summary>
    /// True when the editing value differs from the original value recorded at edit start.
    /// </summary>
    public static bool HasEditingValueChanged(FrameworkElement element, string original)
    {
        return GetEditingElementValue(element) != original;
    }

    /// <summary>
    /// The element itself when it is an editor, otherwise the first TextBox, then CheckBox, then
    /// ComboBox inside it.
    /// </summary>
    private static FrameworkElement? FindEditor(FrameworkElement element)
    {
        if (element is TextBox || element is CheckBox || element is ComboBox)
            return element;

        // A template column's ContentPresenter builds its content on template apply, which may
        // not have happened yet when the edit starts.
        element.ApplyTemplate();
        return (FrameworkElement?)VisualTreeHelperExtensions.FindVisualChild<TextBox>(element)
            ?? (FrameworkElement?)VisualTreeHelperExtensions.FindVisualChild<CheckBox>(element)
            ?? VisualTreeHelperExtensions.FindVisualChild<ComboBox>(element);
    }
}
