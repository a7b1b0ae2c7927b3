using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace JalvaTo.Tools;

/// <summary>
/// Searches up and down the visual tree.
/// </summary>
public static class VisualTreeHelperExtensions
{
    /// <summary>
    /// Returns start itself when it is a T, otherwise the nearest ancestor that is. Visuals are
    /// walked through the visual tree; content elements such as a Run or Hyperlink inside a
    /// TextBlock, which have no visual parent, go up through their logical parent.
    /// </summary>
    /// <returns>The element found, or null when there is none or start is null.</returns>
    public static T? FindVisualParent<T>(this DependencyObject? start) where T : DependencyObject
    {
        var current = start;
        while (current != null)
        {
            if (current is T found)
                return found;

            current = current is Visual || current is Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    /// <summary>
    /// Returns the first descendant of parent that is a T, searching depth first.
    /// </summary>
    /// <returns>The element found, or null when there is none.</returns>
    public static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found)
                return found;

            var descendant = FindVisualChild<T>(child);
            if (descendant != null)
                return descendant;
        }
        return null;
    }
}
