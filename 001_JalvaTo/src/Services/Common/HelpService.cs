/*
 * Shows the help window: while the tracked window is visible, Show just activates it and ignores
 * pageName; otherwise it opens a new one. The Closed handler clears the reference so the next call
 * creates a window again.
 */
using JalvaTo.Views;

namespace JalvaTo.Services.Common;

public static class HelpService
{
    private static D04_HelpWindow? _helpWindow;

    public static void Show(string? pageName = null)
    {
        if (_helpWindow != null && _helpWindow.IsVisible)
        {
            _helpWindow.Activate();
            return;
        }

        _helpWindow = new D04_HelpWindow(pageName);
        _helpWindow.Closed += (_, _) => _helpWindow = null;
        _helpWindow.Show();
    }
}
