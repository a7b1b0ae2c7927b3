using System.Windows.Input;

namespace JalvaTo.Tools;

/// <summary>
/// Shows the wait cursor for the span of a using block.
/// </summary>
public static class CursorHelper
{
    /// <summary>
    /// Sets the wait cursor through Mouse.OverrideCursor. Disposing the result restores the
    /// override that was there before, so nested waits keep the cursor until the outermost ends.
    /// </summary>
    public static IDisposable BeginWait()
    {
        return new WaitCursorScope();
    }

    private sealed class WaitCursorScope : IDisposable
    {
        private readonly Cursor? _previous;

        public WaitCursorScope()
        {
            _previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _previous;
        }
    }
}
