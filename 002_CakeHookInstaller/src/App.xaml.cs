/*
 * Runs the WPF application's startup and shutdown. Command-line switches are parsed into a static
 * CliArgs, and an IPC server is started unless a running one is detected. The parsed mode then
 * picks what to show: the main window, an update window for a known install directory, or nothing
 * at all in service mode. Service mode holds a machine-wide named mutex so a second service
 * instance exits at once. Update requests that arrive over IPC are run on the UI thread and open
 * at most one update window, and OnExit tears down the server and the mutex.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using CakeHookInstaller.Models;
using CakeHookInstaller.Services;

namespace CakeHookInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The Global\ prefix makes the named mutex visible across all sessions on the machine, not
        /// just the current one.
        /// </summary>
        private const string SERVICE_MUTEX_NAME = @"Global\CakeInstaller_Service_v1";
        private Mutex? _serviceMutex;

        /// <summary>
        /// ParseArgs sets the mode from bare switches. If several mode switches are given, the last
        /// one wins.
        /// </summary>
        public enum LaunchMode { Normal, Service, UpdateCakeView }

        /// <summary>
        /// Defaults apply when a key is absent: InstallDir stays null, Pid stays 0, and
        /// CurrentVersion stays "0.0.0".
        /// </summary>
        public class CliArgs
        {
            public LaunchMode Mode { get; set; } = LaunchMode.Normal;
            public GameTarget Target { get; set; }
            public string InstallDir { get; set; }
            public int Pid { get; set; }
            public string CurrentVersion { get; set; } = "0.0.0";
        }

        /// <summary>
        /// Static so other windows can read it. OnStartup replaces this default instance before any
        /// window is created.
        /// </summary>
        public static CliArgs ParsedArgs { get; private set; } = new();
        /// <summary>
        /// Stays null when another instance already answers as the IPC server.
        /// </summary>
        public static UpdaterIpcServer? IpcServer { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            InstallerStateService.SaveInstallerPath();
            ObfuscationCore.InitializeIntegrityCheck();
            RuntimeGuard.StartGuard();

            ParsedArgs = ParseArgs(e.Args);

            // Start IPC server unless another instance already owns it.
            if (!UpdaterIpcServer.IsServerRunning(150))
            {
                IpcServer = new UpdaterIpcServer();
                IpcServer.BeginUpdateRequested += OnIpcBeginUpdate;
                // Dispatcher.Invoke runs Shutdown on the UI thread, which WPF requires for calls
                // on Application.
                IpcServer.ShutdownRequested += () => Dispatcher.Invoke(Shutdown);
                IpcServer.Start();
            }

            switch (ParsedArgs.Mode)
            {
                case LaunchMode.UpdateCakeView:
                    ShutdownMode = ShutdownMode.OnLastWindowClose;
                    LaunchUpdateFlow(ParsedArgs);
                    break;

                case LaunchMode.Service:
                    // With initiallyOwned set to true, owned comes back false when another process
                    // already holds the mutex under this name.
                    _serviceMutex = new Mutex(true, SERVICE_MUTEX_NAME, out var owned);
                    if (!owned)
                    {
                        // Another --service instance is already running.
                        Shutdown(0);
                        return;
                    }
                    // No window is opened in this mode, so the process keeps running until
                    // Shutdown is called, for example through the IPC ShutdownRequested event.
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    // Main window stays hidden; the IpcServer owns this process.
                    break;

                default:
                    ShutdownMode = ShutdownMode.OnLastWindowClose;
                    var main = new MainWindow();
                    MainWindow = main;
                    main.Show();
                    break;
            }
        }

        /// <summary>
        /// Keys are matched case-insensitively after stripping leading dashes and slashes, and
        /// unknown keys are ignored. Arguments with no '=', or with '=' as the first character, are
        /// skipped. For example, "--pid=1234" sets Pid to 1234, while "--pid=abc" leaves it at 0.
        /// </summary>
        private static CliArgs ParseArgs(string[]? args)
        {
            var result = new CliArgs();
            if (args == null || args.Length == 0) return result;

            foreach (var raw in args)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                var arg = raw.Trim();

                if (arg.Equals("--service", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("/service", StringComparison.OrdinalIgnoreCase))
                {
                    result.Mode = LaunchMode.Service;
                    continue;
                }

                if (arg.Equals("--update-cakeview", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("/update-cakeview", StringComparison.OrdinalIgnoreCase))
                {
                    result.Mode = LaunchMode.UpdateCakeView;
                    continue;
                }

                int eq = arg.IndexOf('=');
                if (eq <= 0) continue;
                var key = arg.Substring(0, eq).TrimStart('-', '/');
                var val = arg.Substring(eq + 1);

                switch (key.ToLowerInvariant())
                {
                    case "target":
                        result.Target = GameTargetExtensions.FromTag(val);
                        break;
                    case "install-dir":
                    case "installdir":
                        result.InstallDir = val;
                        break;
                    case "current":
                    case "current-version":
                        result.CurrentVersion = val;
                        break;
                    case "pid":
                    case "view-pid":
                        if (int.TryParse(val, out var p)) result.Pid = p;
                        break;
                }
            }
            return result;
        }

        private void LaunchUpdateFlow(CliArgs args)
        {
            // Fill in install dir from state if not specified on the command line.
            if (string.IsNullOrEmpty(args.InstallDir))
            {
                var state = InstallerStateService.Load();
                // A WWE2K26 target uses the saved 26 directory, and any other target falls back to
                // the 25 directory.
                args.InstallDir = args.Target == GameTarget.WWE2K26
                    ? state.CakeView26InstallDir
                    : state.CakeView25InstallDir;
            }

            if (string.IsNullOrEmpty(args.InstallDir))
            {
                MessageBox.Show("Update launched without an install directory and no previous install location is on record.", "CakeView Updater", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Exit code 1 marks the missing install directory. The window is never created.
                Shutdown(1);
                return;
            }

            var win = new UpdateFlowWindow(new BeginUpdateRequest
            {
                Target = args.Target,
                CurrentVersion = args.CurrentVersion,
                InstallDir = args.InstallDir,
                CakeViewPid = args.Pid
            });
            win.ExitOnClose = true;
            win.Show();
        }

        /// <summary>
        /// A loaded main window blocks the request entirely. If an update window is already open,
        /// it is brought to the front instead of opening a second one.
        /// </summary>
        private void OnIpcBeginUpdate(BeginUpdateRequest req)
        {
            Dispatcher.Invoke(() =>
            {
                // Don't stack multiple update flows.
                if (MainWindow is MainWindow mw && mw.IsLoaded) return; // user is browsing
                foreach (Window w in Windows)
                {
                    if (w is UpdateFlowWindow) { w.Activate(); return; }
                }
                var win = new UpdateFlowWindow(req) { ExitOnClose = false };
                // In service mode there is no main window, so closing this window is made to end
                // the process.
                if (ParsedArgs.Mode == LaunchMode.Service) win.ExitOnClose = true;
                win.Show();
                win.Activate();
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Each cleanup step has its own try so a failure cannot skip the rest. ReleaseMutex
            // throws when the mutex was never acquired, as in the case where another service
            // already owned it.
            try { IpcServer?.Dispose(); } catch { }
            try { _serviceMutex?.ReleaseMutex(); } catch { }
            try { _serviceMutex?.Dispose(); } catch { }
            RuntimeGuard.StopGuard();
            base.OnExit(e);
        }
    }
}
