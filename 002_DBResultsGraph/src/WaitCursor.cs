using System;
using System.Windows.Forms;

namespace DBResultsGraph
{
    /// <summary>
    /// Shows the wait cursor for the life of a using block and then puts the previous cursor back.
    /// </summary>
    public sealed class WaitCursor : IDisposable
    {
        private readonly Cursor _previous;

        public WaitCursor()
        {
            _previous = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            Cursor.Current = _previous;
        }
    }
}
