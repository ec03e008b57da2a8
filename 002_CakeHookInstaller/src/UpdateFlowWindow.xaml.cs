/*
 * Updates an installed app in four steps: it downloads a zip package with progress shown, waits
 * for or forces the running app process to exit, extracts the package into the install folder,
 * then starts the updated executable. RunFlowAsync starts from the Loaded event and runs the
 * stages in order, and each stage calls SetStage to refresh the title, subtitle and four progress
 * dots. OnClosed sets _closed, and the flow checks it after the download and after the wait. Any
 * exception ends the flow in ShowFailure, which leaves the window open. When ExitOnClose is set,
 * closing the window shuts the application down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CakeHookInstaller.Models;
using CakeHookInstaller.Services;

namespace CakeHookInstaller
{
    public partial class UpdateFlowWindow : Window
    {
        /// <summary>
        /// The numeric values 1–4 match the dot indices in UpdateDots, which compares against them
        /// to colour each dot as completed, current or upcoming.
        /// </summary>
        private enum Stage { Download = 1, Close = 2, Update = 3, Relaunch = 4 }

        /// <summary>
        /// Only SetStage writes this; UpdateDots reads it.
        /// </summary>
        private Stage _currentStage = Stage.Download;
        /// <summary>
        /// Holds the downloaded package path from the moment the download returns, so OnClosed can
        /// delete the file whenever the window closes after that point.
        /// </summary>
        private string? _downloadedZipPath;
        /// <summary>
        /// Set only after the relaunch succeeds; OnClosed turns it into exit code 0, and otherwise
        /// 1.
        /// </summary>
        private bool _completedSuccessfully;
        /// <summary>Set when the window closes (Cancel); the flow then stops before it touches the app.</summary>
        private bool _closed;

        public BeginUpdateRequest Request { get; }
        public bool ExitOnClose { get; set; } = false;

        /// <summary>
        /// InitializeComponent runs before the null check, so a null request still builds the
        /// controls and then throws.
        /// </summary>
        public UpdateFlowWindow(BeginUpdateRequest req)
        {
            InitializeComponent();
            Request = req ?? throw new ArgumentNullException(nameof(req));
            VersionInfoText.Text = $"CakeView {Request.Target.ToShortDisplay()} • PID {Request.CakeViewPid}";
            ProgressBar.IsIndeterminate = true;
            // The flow waits for Loaded so the bound controls exist; RunFlowAsync catches its own
            // exceptions, so this async handler does not throw.
            Loaded += async (_, _) => await RunFlowAsync();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is held, so double clicks are ignored
            // and any failure is swallowed.
            if (e.ClickCount == 1)
                { try { DragMove(); } catch { } }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;

        /// <summary>
        /// After a failure this same handler serves the button relabelled "Close".
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The flag is set after base.OnClosed, so a flow paused at an await sees it at its
            // next check.
            _closed = true;
            if (!string.IsNullOrEmpty(_downloadedZipPath) && File.Exists(_downloadedZipPath))
                { try { File.Delete(_downloadedZipPath); } catch { } }
            if (ExitOnClose)
                Application.Current.Shutdown(_completedSuccessfully ? 0 : 1);
        }

        // ==================== PIPELINE ====================

        private async Task RunFlowAsync()
        {
            // The stages must run in this order, because extraction over the install folder needs
            // the old process gone first.
            try
            {
                SetStage(Stage.Download, "Downloading update…", "Pulling the latest CakeView from the cloud");
                _downloadedZipPath = await StageDownloadAsync();
                // A null or empty path becomes an exception, so it goes to ShowFailure like any
                // other stage error.
                if (string.IsNullOrEmpty(_downloadedZipPath))
                    throw new Exception("Failed to download update package");
                // Cancelled during the download: the package arrived after OnClosed, so it goes here.
                if (_closed) { try { File.Delete(_downloadedZipPath); } catch { } return; }

                SetStage(Stage.Close, "Closing CakeView…", "Waiting for the app to exit so we can update files");
                await StageWaitForCloseAsync();
                if (_closed) return;

                SetStage(Stage.Update, "Updating…", "Extracting the new build into your install folder");
                // Throws an IOException if any file stayed locked, so the relaunch is skipped.
                await StageExtractAsync(_downloadedZipPath, Request.InstallDir);

                SetStage(Stage.Relaunch, "Relaunching CakeView…", "Starting the freshly-updated build");
                await StageRelaunchAsync(Request.InstallDir);

                _completedSuccessfully = true;
                // The short pause lets the final dot state show before Close, which also deletes
                // the extracted zip through OnClosed.
                await Task.Delay(800);
                Close();
            }
            catch (Exception ex)
            {
                ShowFailure(ex.Message);
            }
        }

        private async Task<string> StageDownloadAsync()
        {
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = 0;

            using var supabase = new SupabaseService();
            // The Progress object is created on the UI thread, so its callback runs there and can
            // touch the controls directly. Example: 5,242,880 of 20,971,520 bytes gives 25 and
            // "5.0 MB / 20.0 MB  (25%)".
            var progress = new Progress<(long bytesRead, long total)>(p =>
            {
                // A total of zero or less means the length is unknown, so only the byte count is
                // shown.
                if (p.total > 0)
                {
                    var pct = (double)p.bytesRead / p.total * 100;
                    ProgressBar.Value = pct;
                    ProgressDetailText.Text = $"{FormatSize(p.bytesRead)} / {FormatSize(p.total)}  ({pct:F0}%)";
                }
                else
                {
                    ProgressDetailText.Text = $"{FormatSize(p.bytesRead)} downloaded";
                }
            });

            var path = await supabase.DownloadCakeViewAsync(progress, Request.Target);
            ProgressDetailText.Text = "";
            return path;
        }

        private async Task StageWaitForCloseAsync()
        {
            ProgressBar.IsIndeterminate = true;

            // The stage ends right away when there is no PID or the process lookup fails, for
            // example because the process already exited.
            if (Request.CakeViewPid <= 0) return; // No known PID — skip

            Process? viewProc;
            try { viewProc = Process.GetProcessById(Request.CakeViewPid); }
            catch { viewProc = null; }

            if (viewProc == null) return; // Already exited
            using var _ = viewProc; // releases the process handle when this stage ends

            // Ask nicely first
            try { viewProc.CloseMainWindow(); } catch { }

            // After the close request it polls every 150 ms for up to 5 seconds, and Cancel stops
            // the wait early.
            var sw = Stopwatch.StartNew();
            while (!viewProc.HasExited && sw.ElapsedMilliseconds < 5000 && !_closed)
            {
                await Task.Delay(150);
                ProgressDetailText.Text = "Waiting for CakeView to close…";
            }

            // It kills the whole process tree, then polls up to 50 × 100 ms. If the process is
            // still alive after that, the stage ends anyway and the locked files show up during
            // extraction.
            if (!viewProc.HasExited && !_closed)
            {
                ProgressDetailText.Text = "Forcing CakeView to close…";
                try { viewProc.Kill(entireProcessTree: true); } catch { }
                for (int i = 0; i < 50 && !viewProc.HasExited; i++)
                    await Task.Delay(100);
            }

            ProgressDetailText.Text = "";
        }

        private async Task StageExtractAsync(string zipPath, string destinationDir)
        {
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = 0;
            if (!Directory.Exists(destinationDir))
                Directory.CreateDirectory(destinationDir);

            // Don't extract over our own running exe.
            string? selfExePath = null;
            try
            {
                // The path of this process's own executable, used below to avoid overwriting the
                // running file.
                var mod = Process.GetCurrentProcess().MainModule;
                selfExePath = mod?.FileName;
            }
            catch { /* leave null — we'll still try extraction */ }

            // Extraction runs off the UI thread. Dispatcher.Invoke is synchronous, so each UI
            // update reads the counters as they are at that moment.
            await Task.Run(() =>
            {
                using var archive = ZipFile.OpenRead(zipPath);
                // Strips a shared top-level folder so the zip's contents land directly in the
                // install folder. Example: root "Pkg" turns "Pkg/bin/a.dll" into "bin/a.dll".
                var rootPrefix = DetectRootFolder(archive);
                var baseFull = Path.GetFullPath(destinationDir);
                // The trailing separator stops the prefix test from accepting a sibling folder:
                // base "C:\App\" rejects "C:\App2\x.dll".
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar))
                    baseFull += Path.DirectorySeparatorChar;
                int total = archive.Entries.Count;
                int done = 0;
                int skipped = 0;
                int locked = 0;

                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries. They count toward done but
                    // do not refresh the bar.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        done++;
                        continue;
                    }
                    string relative = entry.FullName;
                    if (!string.IsNullOrEmpty(rootPrefix) && relative.StartsWith(rootPrefix + "/"))
                        relative = relative.Substring(rootPrefix.Length + 1);
                    if (string.IsNullOrEmpty(relative))
                    {
                        done++;
                        continue;
                    }

                    // Hard skip: tools/CakeInstaller/* is the bundled installer (the updater that's
                    // running us right now). Never extract over itself, even if the file isn't our exe.
                    var normalized = relative.Replace('\\', '/').ToLowerInvariant();
                    // The value was lowercased with slashes normalised, so any casing or separator
                    // style of this folder is matched.
                    if (normalized.StartsWith("tools/cakeinstaller/"))
                    {
                        done++;
                        skipped++;
                        Dispatcher.Invoke(new Action(() =>
                        {
                            ProgressBar.Value = (double)done / total * 100;
                            ProgressDetailText.Text = $"Skipped {skipped} bundled-installer file(s)";
                        }));
                        continue;
                    }

                    // GetFullPath resolves ".." segments, so an entry like "../x.dll" ends up
                    // outside baseFull and fails the check.
                    string destPath = Path.GetFullPath(Path.Combine(destinationDir, relative));
                    if (!destPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                    {
                        // Entry resolves outside the install folder — never write it.
                        done++;
                        skipped++;
                        continue;
                    }
                    if (!string.IsNullOrEmpty(selfExePath))
                    {
                        try
                        {
                            var destFull = Path.GetFullPath(destPath);
                            var selfFull = Path.GetFullPath(selfExePath);
                            if (string.Equals(destFull, selfFull, StringComparison.OrdinalIgnoreCase))
                            {
                                done++;
                                skipped++;
                                continue;
                            }
                        }
                        catch { }
                    }

                    string? destDir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);
                    try
                    {
                        // Existing files are overwritten. Only an IOException gets the single
                        // retry after 400 ms. Any other exception aborts the whole extraction and
                        // fails the update.
                        entry.ExtractToFile(destPath, true);
                    }
                    catch (IOException)
                    {
                        // File still locked (probably the host app we're updating) — skip and count.
                        // Retry once in case the OS just released the handle.
                        Thread.Sleep(400);
                        try { entry.ExtractToFile(destPath, true); }
                        catch (IOException) { skipped++; locked++; }
                    }

                    done++;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        ProgressBar.Value = (double)done / total * 100;
                        ProgressDetailText.Text = $"{done} of {total} files";
                    }));
                }
                // The rest is extracted, but a file that kept its old version fails the update.
                if (locked > 0)
                    throw new IOException($"{locked} file(s) were still in use and kept their old version");
            });
            ProgressDetailText.Text = "";
        }

        /// <summary>
        /// Returns the first path segment only when every file entry has one and all of them share
        /// it, compared case-sensitively. Example: "A/x" and "A/y/z" give "A"; "A/x" and "B/y" give
        /// null; a file at the root gives null; no file entries gives null.
        /// </summary>
        private static string? DetectRootFolder(ZipArchive archive)
        {
            string? root = null;
            foreach (var entry in archive.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name)) continue;
                var parts = entry.FullName.Split('/');
                if (parts.Length <= 1) return null;
                if (root == null) { root = parts[0]; continue; }
                if (root != parts[0]) return null;
            }
            return root;
        }

        private async Task StageRelaunchAsync(string installDir)
        {
            ProgressBar.IsIndeterminate = true;

            // Find the CakeView exe we just extracted. Look for the canonical name first,
            // then fall back to any exe that contains "cake".
            string? exe = FindCakeViewExe(installDir);
            if (string.IsNullOrEmpty(exe))
                throw new Exception("Couldn't find a CakeView executable to relaunch");

            // Starts the program through the shell with the install folder as its working
            // directory.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = installDir,
                UseShellExecute = true
            };
            try
            {
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Wrapping the error keeps the cause in the message that ShowFailure displays.
                throw new Exception("Failed to launch updated CakeView: " + ex.Message);
            }

            // Give CakeView a beat to come up before we close ourselves
            await Task.Delay(400);
        }

        /// <summary>
        /// Checks the three fixed names in order, then returns the first top-level .exe whose name
        /// contains "cake" in any case. The first match depends on enumeration order, and
        /// enumeration errors give null.
        /// </summary>
        private static string? FindCakeViewExe(string installDir)
        {
            if (!Directory.Exists(installDir)) return null;
            // Canonical names first
            foreach (var candidate in new[] { "CakeView.exe", "cakeview.exe", "CakeView_x64.exe" })
            {
                var p = Path.Combine(installDir, candidate);
                if (File.Exists(p)) return p;
            }
            // Fallback: any *.exe in the root that contains 'cake'
            try
            {
                foreach (var f in Directory.EnumerateFiles(installDir, "*.exe", SearchOption.TopDirectoryOnly))
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    if (name.IndexOf("cake", StringComparison.OrdinalIgnoreCase) >= 0)
                        return f;
                }
            }
            catch { }
            return null;
        }

        // ==================== STAGE PRESENTATION ====================

        private void SetStage(Stage stage, string title, string subtitle)
        {
            _currentStage = stage;
            StageTitleText.Text = title;
            StageSubtitleText.Text = subtitle;
            ProgressDetailText.Text = "";
            // Each stage starts with an empty detail line and a bar at zero before its own work
            // sets the mode.
            ProgressBar.Value = 0;
            UpdateDots();
        }

        private void UpdateDots()
        {
            // Example: at Update (3), dots 1–2 use SuccessBrush, dot 3 AccentBrush and dot 4
            // SurfaceBrush with BorderBrush. FindResource throws if a key is missing.
            int current = (int)_currentStage;
            ApplyDotState(Dot1, 1);
            ApplyDotState(Dot2, 2);
            ApplyDotState(Dot3, 3);
            ApplyDotState(Dot4, 4);

            void ApplyDotState(Border dot, int dotIndex)
            {
                if (dotIndex < current) // Completed
                {
                    dot.Background = (Brush)FindResource("SuccessBrush");
                    dot.BorderBrush = (Brush)FindResource("SuccessBrush");
                }
                else if (dotIndex == current) // In progress
                {
                    dot.Background = (Brush)FindResource("AccentBrush");
                    dot.BorderBrush = (Brush)FindResource("AccentBrush");
                }
                else // Upcoming
                {
                    dot.Background = (Brush)FindResource("SurfaceBrush");
                    dot.BorderBrush = (Brush)FindResource("BorderBrush");
                }
            }
        }

        private void ShowFailure(string error)
        {
            StageTitleText.Text = "Update failed";
            // The red brush replaces the title colour, and nothing in this window restores it.
            StageTitleText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
            StageSubtitleText.Text = error;
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = 0;
            ProgressDetailText.Text = "";
            // Only the label changes; the click still runs CancelButton_Click, so closing after a
            // failure exits with code 1 when ExitOnClose is set.
            CancelBtn.Content = "Close";
        }

        private static string FormatSize(long bytes)
        {
            // Uses 1024-based steps with one decimal place, or two for GB. Examples: 1536 gives
            // "1.5 KB" and 3,221,225,472 gives "3.00 GB".
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
            return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        }
    }
}
