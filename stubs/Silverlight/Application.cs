// Stand-in for Silverlight 5's application model (System.Windows, System.Windows.Threading,
// System.Windows.Browser) and the SDK's ChildWindow (System.Windows.Controls): the application
// and its events, the UI-thread dispatcher, the popup layer of open child windows and the
// browser bridge. Each thread is its own UI thread: Application.Current, the dispatcher queue
// and the open child windows are kept per thread, so parallel tests do not meet.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Markup;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public sealed class StartupEventArgs : EventArgs
    {
        internal StartupEventArgs() { }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        [ThreadStatic] private static Application _current;
        private UIElement _rootVisual;

        public Application() { _current = this; }

        /// <summary>The application created last on this thread.</summary>
        public static Application Current => _current;

        /// <summary>Set once, by the Startup handler; a control set here has its template applied.</summary>
        public UIElement RootVisual
        {
            get => _rootVisual;
            set
            {
                if (_rootVisual != null) throw new InvalidOperationException("RootVisual can be set only once.");
                _rootVisual = value ?? throw new ArgumentNullException(nameof(value));
                (value as FrameworkElement)?.ApplyTemplateOnce();
            }
        }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Stand-in only: the plug-in's start of the application; raises Startup.</summary>
        public void RaiseStartup()
        {
            try { Startup?.Invoke(this, new StartupEventArgs()); }
            catch (Exception e) { RouteUnhandled(e); }
        }

        /// <summary>Stand-in only: the plug-in's end of the application; raises Exit.</summary>
        public void RaiseExit()
        {
            try { Exit?.Invoke(this, EventArgs.Empty); }
            catch (Exception e) { RouteUnhandled(e); }
        }

        /// <summary>Stand-in only: loads this class's XAML (the embedded resource whose x:Class names it).</summary>
        protected void InitializeComponent() => XamlReader.LoadComponent(this);

        /// <summary>
        /// What the plug-in does with an exception escaping a handler it invoked: raise
        /// UnhandledException, and rethrow when there is no application or nobody set Handled.
        /// </summary>
        internal static void RouteUnhandled(Exception exception)
        {
            var app = Current;
            var args = new ApplicationUnhandledExceptionEventArgs(exception, false);
            app?.UnhandledException?.Invoke(app, args);
            if (!args.Handled) ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    public sealed class Deployment : DependencyObject
    {
        [ThreadStatic] private static Deployment _current;

        private Deployment() { }

        /// <summary>This thread's deployment; its Dispatcher is this thread's dispatcher.</summary>
        public static Deployment Current => _current ??= new Deployment();
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// The work queue of one UI thread (the thread that first asked for it). BeginInvoke only
    /// queues, from any thread; the queued work runs on the owning thread when
    /// Dispatcher.RunPending() is called there, as the plug-in's message loop would run it.
    /// </summary>
    public sealed class Dispatcher
    {
        [ThreadStatic] private static Dispatcher _current;
        private readonly Thread _thread = Thread.CurrentThread;
        private readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();

        private Dispatcher() { }

        internal static Dispatcher ForCurrentThread => _current ??= new Dispatcher();

        public bool CheckAccess() => Thread.CurrentThread == _thread;

        public DispatcherOperation BeginInvoke(Action a)
        {
            _queue.Enqueue(a ?? throw new ArgumentNullException(nameof(a)));
            return new DispatcherOperation();
        }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            if (d == null) throw new ArgumentNullException(nameof(d));
            return BeginInvoke(() =>
            {
                try { d.DynamicInvoke(args); }
                catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            });
        }

        /// <summary>
        /// Stand-in only: runs the work queued on the current thread's dispatcher, including work
        /// queued meanwhile, until none is left, and returns how many items ran. An exception from
        /// an item goes to Application.Current.UnhandledException (rethrown when not handled).
        /// </summary>
        public static int RunPending()
        {
            var dispatcher = ForCurrentThread;
            var count = 0;
            while (dispatcher._queue.TryDequeue(out var work))
            {
                count++;
                try { work(); }
                catch (Exception e) { Application.RouteUnhandled(e); }
            }
            return count;
        }
    }

    public sealed class DispatcherOperation
    {
        internal DispatcherOperation() { }
    }
}

namespace System.Windows.Controls
{
    /// <summary>A modal window over the page. Setting DialogResult closes it and raises Closed.</summary>
    public class ChildWindow : ContentControl
    {
        [ThreadStatic] private static List<ChildWindow> _open;
        private bool? _dialogResult;

        public object Title { get; set; }

        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                _dialogResult = value;
                Close();
            }
        }

        public event EventHandler Closed;

        /// <summary>Stand-in only: the child windows shown on this thread and not closed yet, oldest first.</summary>
        public static IReadOnlyList<ChildWindow> OpenWindows => Open.ToArray();

        private static List<ChildWindow> Open => _open ??= new List<ChildWindow>();

        public void Show()
        {
            if (Open.Contains(this)) return;
            Open.Add(this);
            ApplyTemplateOnce();
        }

        public void Close()
        {
            if (Open.Remove(this)) Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Stand-in only: loads this class's XAML (the embedded resource whose x:Class names it).</summary>
        protected void InitializeComponent() => XamlReader.LoadComponent(this);
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    /// <summary>There is no browser: Eval writes the script to standard error.</summary>
    public sealed class HtmlWindow
    {
        internal HtmlWindow() { }

        public object Eval(string code)
        {
            Console.Error.WriteLine(code);
            return null;
        }
    }
}
