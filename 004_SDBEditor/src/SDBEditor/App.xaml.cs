/*
 * Shows a message box for any unhandled exception, whether raised on a background thread via the
 * AppDomain or on the WPF UI thread via the dispatcher. Only the dispatcher handler marks the
 * exception handled, so UI exceptions let the app keep running.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SDBEditor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The AppDomain handler can only report. The process still terminates after it
            // returns, and ExceptionObject may not be an Exception, so the message falls back to
            // empty.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                MessageBox.Show($"An unhandled exception occurred: {(args.ExceptionObject as Exception)?.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            };

            this.DispatcherUnhandledException += (s, args) =>
            {
                MessageBox.Show($"An unhandled UI exception occurred: {args.Exception.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled stops WPF from shutting the application down after
                // the dialog closes.
                args.Handled = true;
            };
        }
    }
}
