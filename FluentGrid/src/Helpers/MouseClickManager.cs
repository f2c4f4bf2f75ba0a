using System;
using System.Windows.Input;

namespace FluentGrid.Helpers
{
    /// <summary>
    /// Raises DoubleClick when two clicks come within the given number of milliseconds.
    /// </summary>
    public class MouseClickManager
    {
        private readonly int _doubleClickTimeout;
        private DateTime? _lastClick;

        public MouseClickManager(int doubleClickTimeout)
        {
            _doubleClickTimeout = doubleClickTimeout;
        }

        public event EventHandler<MouseButtonEventArgs> DoubleClick;

        public void HandleClick(object sender, MouseButtonEventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            if (_lastClick != null && (now - _lastClick.Value).TotalMilliseconds <= _doubleClickTimeout)
            {
                // The pair is used up, so a third click starts a new pair.
                _lastClick = null;
                if (DoubleClick != null)
                    DoubleClick(sender, e);
            }
            else
            {
                _lastClick = now;
            }
        }
    }
}
