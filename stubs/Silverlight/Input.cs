// Stand-in for Silverlight 5's input (System.Windows, System.Windows.Input): routed event
// arguments and handlers, and PluginInput, the stand-in's way to do what the plug-in does when
// the user presses the left mouse button on an element.

namespace System.Windows
{
    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
}

namespace System.Windows.Input
{
    public sealed class MouseButtonEventArgs : RoutedEventArgs
    {
        /// <summary>Set by a handler to stop the event bubbling to further ancestors.</summary>
        public bool Handled { get; set; }
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    /// <summary>Never created: the stand-in simulates no keyboard.</summary>
    public sealed class KeyEventArgs : RoutedEventArgs
    {
        private KeyEventArgs() { }
    }

    /// <summary>
    /// Stand-in only: plays the plug-in's part in mouse input for a host or a test. Each call
    /// raises the event on the element and bubbles it to its ancestors until a handler sets
    /// Handled; an exception escaping a handler goes to Application.Current.UnhandledException
    /// (and is rethrown when there is no application or nobody handles it). Work the handlers
    /// queue on the dispatcher runs at the next Dispatcher.RunPending().
    /// </summary>
    public static class PluginInput
    {
        public static void LeftButtonDown(UIElement element) => Raise(element, true);

        public static void LeftButtonUp(UIElement element) => Raise(element, false);

        /// <summary>Presses and releases the left button on the element (a Button raises Click).</summary>
        public static void LeftButtonClick(UIElement element)
        {
            LeftButtonDown(element);
            LeftButtonUp(element);
        }

        private static void Raise(UIElement element, bool down)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            try { element.RaiseMouseLeftButton(down, new MouseButtonEventArgs()); }
            catch (Exception e) { Application.RouteUnhandled(e); }
        }
    }
}
