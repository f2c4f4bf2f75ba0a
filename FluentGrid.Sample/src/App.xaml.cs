/*
 * Sets up the application: on startup it shows a MainPage bound to a new MainViewModel. When no
 * debugger is attached, an unhandled exception is marked handled and then rethrown as a JavaScript
 * Error in the hosting browser page through a dispatcher callback.
 */
using System;
using System.Windows;
using FluentGrid.Sample.Functionality;

namespace FluentGrid.Sample
{
    public partial class App : Application
    {
        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            this.InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.RootVisual = new MainPage {DataContext = new MainViewModel()};
        }
        
        private void Application_Exit(object sender, EventArgs e)
        {

        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // For debugging purpose
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                // Marking the exception handled keeps the application running, and the report is
                // queued on the dispatcher rather than run inside this handler.
                e.Handled = true;
                Deployment.Current.Dispatcher.BeginInvoke(() => this.ReportErrorToDOM(e));
            }
        }
        
        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                var errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes become single quotes and CRLF becomes a literal backslash-n, so
                // the text cannot end the quoted JavaScript string built below.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", @"\n");
                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
