/*
 * Shows the wait cursor for the lifetime of a using block and restores whatever override was
 * active before, so nested instances unwind in reverse order.
 */
using System;
using System.Windows.Input;

namespace IssuesPresentation.Utils
{
    public class WaitCursor : IDisposable
    {
        public WaitCursor()
        {
            _previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _previousCursor;
        }

        private readonly Cursor _previousCursor;
    }
}
