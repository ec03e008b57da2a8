/*
 * Runs a two-screen WPF installer: a selection screen with three cards (CakeHook, CakeView,
 * Bundle) and an install screen whose panels, status text and button state depend on the chosen
 * InstallMode and GameTarget. On load the window fades in, loads a shared logo, subscribes to IPC
 * update requests and plays staggered card animations. It then asks InstallerUpdateService about a
 * newer installer before SupabaseService fetches release versions for the labels. Picking a card
 * stores the mode, pulses the card and resizes the window into the install screen, where the
 * browse handlers fill the path fields and each change reruns UpdateInstallUI to decide whether
 * Install is enabled. Installing takes each package from a custom zip, an online download or a zip
 * beside the executable, and extracts it with any single wrapper folder removed; the close button
 * handler deletes downloaded temp zips.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using CakeHookInstaller.Models;
using CakeHookInstaller.Services;

namespace CakeHookInstaller
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays None while the selection screen shows; a card click sets it before the transition,
        /// because ConfigureInstallScreen, UpdateInstallUI and PerformInstallationAsync all switch
        /// on it, and GoBackToSelection resets it.
        /// </summary>
        private InstallMode _installMode = InstallMode.None;
        /// <summary>
        /// Set from the folder dialog even when the folder fails validation, so a non-empty value
        /// does not prove the game executable is there; UpdateInstallUI re-checks the file on every
        /// pass.
        /// </summary>
        private string? _gamePath;
        /// <summary>
        /// Destination for CakeView in CakeView and Bundle modes; no check is made on this folder's
        /// contents, only that it was chosen.
        /// </summary>
        private string? _cakeViewPath;
        /// <summary>
        /// Only set while the custom-package checkbox is ticked; unticking or going back clears it.
        /// </summary>
        private string? _customZipPath;
        /// <summary>
        /// Temp download paths kept so CleanupTempFiles can delete them when the close button is
        /// used.
        /// </summary>
        private string? _downloadedZipPath;
        private string? _downloadedCakeViewZipPath;
        
        /// <summary>
        /// Holds the latest CakeHook and CakeView release data after CheckForUpdatesAsync; until
        /// that call finishes its Latest* properties are read as null, so the UI falls back to
        /// local zips and hides version badges.
        /// </summary>
        private readonly SupabaseService _supabaseService;
        private readonly InstallerUpdateService _installerUpdateService;
        /// <summary>
        /// Tracks whether the changelog column is open; ToggleChangelog flips it, and Escape, Back
        /// and Install close it first so the window width stays in step.
        /// </summary>
        private bool _changelogVisible = false;
        /// <summary>
        /// Set once by TryLoadLogos; EnsureInstallScreenLogo reads it to choose between the image
        /// and the text fallback.
        /// </summary>
        private bool _logoLoaded = false;
        /// <summary>
        /// Survives going back to the selection screen and also picks the executable name for
        /// CakeHook-only installs, where the target pills are hidden.
        /// </summary>
        private GameTarget _selectedTarget = GameTarget.WWE2K25;

        // Get current game exe name based on selected target
        private string CurrentGameExecutable => _selectedTarget.ToExeName();

        // Size constants for animations
        private const double SELECTION_WIDTH = 600;
        /// <summary>
        /// Window sizes for each screen. The Bundle height is 80 larger than the base because that
        /// mode shows both location panels; ToggleChangelog adds CHANGELOG_WIDTH to whatever width
        /// is current, e.g. 500 becomes 860.
        /// </summary>
        private const double SELECTION_HEIGHT = 520;
        private const double INSTALL_WIDTH = 500;
        private const double INSTALL_HEIGHT_BASE = 560;
        private const double INSTALL_HEIGHT_BUNDLE = 640;
        private const double EXPANDED_WIDTH_OFFSET = 360;
        private const double CHANGELOG_WIDTH = 360;

        /// <summary>
        /// Both services are created here and disposed in CloseButton_Click; the rest of startup
        /// waits for Loaded so named elements and resources exist.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _supabaseService = new SupabaseService();
            _installerUpdateService = new InstallerUpdateService();
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Async void because it is an event handler; the awaits run in order, so the update checks
        /// start only after the last card animation has been started (not finished), and the
        /// installer update prompt comes before any game release lookup.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Start fade in
            var fadeIn = (Storyboard)FindResource("FadeIn");
            BeginStoryboard(fadeIn);

            TryLoadLogos();

            // The IPC server may be absent; the subscription is skipped in that case and requests
            // are then never shown.
            if (App.IpcServer != null)
                App.IpcServer.BeginUpdateRequested += OnIpcBeginUpdate;

            // Staggered entrance animations
            await PlayEntranceAnimationsAsync();
            
            // Check for installer updates first, then game updates
            await CheckInstallerUpdateAsync();
            await CheckForUpdatesAsync();
        }

        /// <summary>
        /// The IPC event may arrive off the UI thread, so all window work is marshalled through
        /// Dispatcher.Invoke. At most one UpdateFlowWindow is kept: if one is already open it is
        /// brought forward and the new request is dropped.
        /// </summary>
        private void OnIpcBeginUpdate(BeginUpdateRequest req)
        {
            Dispatcher.Invoke(() =>
            {
                foreach (Window w in Application.Current.Windows)
                {
                    if (w is UpdateFlowWindow open) { open.Activate(); return; }
                }
                var win = new UpdateFlowWindow(req) { ExitOnClose = false, Owner = this };
                win.Show();
                win.Activate();
            });
        }

        /// <summary>
        /// Any exception, whether from the check or from the prompt path, is swallowed so a failed
        /// update lookup never blocks the installer itself.
        /// </summary>
        private async Task CheckInstallerUpdateAsync()
        {
            try
            {
                var hasUpdate = await _installerUpdateService.CheckForUpdatesAsync();
                // A newer installer with no version object is treated as no update, since the
                // prompt needs its version and changelog text.
                if (hasUpdate && _installerUpdateService.LatestInstallerVersion != null)
                {
                    var version = _installerUpdateService.LatestInstallerVersion;
                    var result = MessageBox.Show(
                        $"A new version of CakeInstaller is available!\n\n" +
                        $"Current: v{_installerUpdateService.CurrentVersion}\n" +
                        $"Latest: v{version.Version}\n\n" +
                        $"{version.Changelog}\n\n" +
                        "Would you like to update now?",
                        "Update Available",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (result == MessageBoxResult.Yes)
                    {
                        await DownloadAndApplyInstallerUpdateAsync();
                    }
                }
            }
            catch
            {
                // Silently fail - user will still see the installer
            }
        }

        /// <summary>
        /// Builds a small owned progress window in code, downloads the new installer, hands the
        /// file to ApplyUpdate and shuts the application down on success; an empty download path or
        /// a false from ApplyUpdate falls through to the failure message.
        /// </summary>
        private async Task DownloadAndApplyInstallerUpdateAsync()
        {
            Window? progressWindow = null;
            try
            {
                // Show progress window
                progressWindow = new Window
                {
                    Title = "Updating CakeInstaller",
                    Width = 350,
                    Height = 120,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStyle = WindowStyle.ToolWindow
                };

                var progressPanel = new StackPanel { Margin = new Thickness(20) };
                var statusText = new TextBlock { Text = "Downloading update...", Margin = new Thickness(0, 0, 0, 10) };
                var progressBar = new System.Windows.Controls.ProgressBar { Height = 20, Minimum = 0, Maximum = 100 };
                progressPanel.Children.Add(statusText);
                progressPanel.Children.Add(progressBar);
                progressWindow.Content = progressPanel;
                progressWindow.Show();

                // Progress<T> is created on the UI thread, so its callback updates the bar there.
                // Example: 5,000,000 of 20,000,000 bytes gives 25 and the text "Downloading
                // update... 25%"; an unknown total of 0 shows 0 instead of dividing by zero.
                var progress = new Progress<(long downloaded, long total)>(p =>
                {
                    var percent = p.total > 0 ? (double)p.downloaded / p.total * 100 : 0;
                    progressBar.Value = percent;
                    statusText.Text = $"Downloading update... {percent:F0}%";
                });

                var tempPath = await _installerUpdateService.DownloadUpdateAsync(progress);
                
                if (!string.IsNullOrEmpty(tempPath))
                {
                    // Launch the updater and exit
                    statusText.Text = "Applying update...";
                    // Shutdown is only reached when ApplyUpdate reports true; the progress window
                    // is closed first so it does not linger during exit.
                    if (_installerUpdateService.ApplyUpdate(tempPath))
                    {
                        progressWindow.Close();
                        Application.Current.Shutdown();
                        return;
                    }
                }

                progressWindow.Close();
                MessageBox.Show(
                    "Failed to apply update. Please try again later or download manually.",
                    "Update Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // The window may not exist yet if the exception came from building it, hence the
                // null-conditional close.
                progressWindow?.Close();
                MessageBox.Show(
                    $"Update error: {ex.Message}",
                    "Update Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Timeline: 150 ms pause, header fades and slides down over 400 ms, cards start at about
        /// 350, 470 and 590 ms. BackEase with amplitude 0.3 makes the cards overshoot slightly past
        /// their final position and scale before settling. The method returns once the last card's
        /// animations are started.
        /// </summary>
        private async Task PlayEntranceAnimationsAsync()
        {
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            var bounceEase = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 };
            var duration = TimeSpan.FromMilliseconds(400);
            
            // Clear any existing animations and reset to initial states
            SelectionHeader.BeginAnimation(OpacityProperty, null);
            // Clearing animations first is needed because a held animation overrides local values;
            // without it the resets below would have no visible effect when this runs again.
            HeaderTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            CakeHookCard.BeginAnimation(OpacityProperty, null);
            CakeViewCard.BeginAnimation(OpacityProperty, null);
            BundleCard.BeginAnimation(OpacityProperty, null);
            
            // Reset to initial state (cards are already hidden in XAML, but ensure it)
            SelectionHeader.Opacity = 0;
            HeaderTranslate.Y = -30;
            
            CakeHookCard.Opacity = 0;
            HookCardTranslate.Y = 40;
            HookCardScale.ScaleX = 0.9;
            HookCardScale.ScaleY = 0.9;
            
            CakeViewCard.Opacity = 0;
            ViewCardTranslate.Y = 40;
            ViewCardScale.ScaleX = 0.9;
            ViewCardScale.ScaleY = 0.9;
            
            BundleCard.Opacity = 0;
            BundleCardTranslate.Y = 40;
            BundleCardScale.ScaleX = 0.9;
            BundleCardScale.ScaleY = 0.9;

            // Small initial delay
            await Task.Delay(150);

            // Header animation
            var headerOpacity = new DoubleAnimation(0, 1, duration) { EasingFunction = ease };
            var headerY = new DoubleAnimation(-30, 0, duration) { EasingFunction = ease };

            SelectionHeader.BeginAnimation(OpacityProperty, headerOpacity);
            HeaderTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, headerY);

            // Staggered card animations - start after header
            await Task.Delay(200);
            
            var cardDuration = TimeSpan.FromMilliseconds(400);

            // CakeHook card
            var card1Opacity = new DoubleAnimation(0, 1, cardDuration) { EasingFunction = ease };
            var card1Y = new DoubleAnimation(40, 0, cardDuration) { EasingFunction = bounceEase };
            var card1Scale = new DoubleAnimation(0.9, 1, cardDuration) { EasingFunction = bounceEase };

            // Each card's Y and X/Y scale use separate animation instances (Clone) so the two
            // scale properties are driven independently.
            CakeHookCard.BeginAnimation(OpacityProperty, card1Opacity);
            HookCardTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, card1Y);
            HookCardScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, card1Scale);
            HookCardScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, card1Scale.Clone());

            await Task.Delay(120);

            // CakeView card
            var card2Opacity = new DoubleAnimation(0, 1, cardDuration) { EasingFunction = ease };
            var card2Y = new DoubleAnimation(40, 0, cardDuration) { EasingFunction = bounceEase };
            var card2Scale = new DoubleAnimation(0.9, 1, cardDuration) { EasingFunction = bounceEase };

            CakeViewCard.BeginAnimation(OpacityProperty, card2Opacity);
            ViewCardTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, card2Y);
            ViewCardScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, card2Scale);
            ViewCardScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, card2Scale.Clone());

            await Task.Delay(120);

            // Bundle card
            var card3Opacity = new DoubleAnimation(0, 1, cardDuration) { EasingFunction = ease };
            var card3Y = new DoubleAnimation(40, 0, cardDuration) { EasingFunction = bounceEase };
            var card3Scale = new DoubleAnimation(0.9, 1, cardDuration) { EasingFunction = bounceEase };

            BundleCard.BeginAnimation(OpacityProperty, card3Opacity);
            BundleCardTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, card3Y);
            BundleCardScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, card3Scale);
            BundleCardScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, card3Scale.Clone());
        }

        /// <summary>
        /// Tries Assets/logo.png first, then logo.png beside the executable, and stops at the first
        /// file that exists. OnLoad caching reads the file fully during EndInit so the file is not
        /// held open.
        /// </summary>
        private void TryLoadLogos()
        {
            var logoPaths = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.png"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.png"),
            };

            BitmapImage? bitmap = null;
            foreach (var path in logoPaths)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(path, UriKind.Absolute);
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        break;
                    }
                }
                catch { }
            }

            // The same bitmap instance is shared by all four image elements.
            if (bitmap != null)
            {
                _logoLoaded = true;
                HookLogoImage.Source = bitmap;
                HookLogoImage.Visibility = Visibility.Visible;
                HookLogoFallback.Visibility = Visibility.Collapsed;
                ViewLogoImage.Source = bitmap;
                ViewLogoImage.Visibility = Visibility.Visible;
                ViewLogoFallback.Visibility = Visibility.Collapsed;
                BundleLogoImage.Source = bitmap;
                BundleLogoImage.Visibility = Visibility.Visible;
                BundleLogoFallback.Visibility = Visibility.Collapsed;
                InstallLogoImage.Source = bitmap;
                InstallLogoImage.Visibility = Visibility.Visible;
                InstallLogoFallback.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Re-applied each time the install screen is configured so the logo and its fallback never
        /// both show.
        /// </summary>
        private void EnsureInstallScreenLogo()
        {
            if (_logoLoaded)
            {
                InstallLogoImage.Visibility = Visibility.Visible;
                InstallLogoFallback.Visibility = Visibility.Collapsed;
            }
            else
            {
                InstallLogoImage.Visibility = Visibility.Collapsed;
                InstallLogoFallback.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Fetches release info for CakeHook and both CakeView targets and writes the card version
        /// labels. CakeView shows both versions when both exist, e.g. "v1.4 / v1.2" with the
        /// WWE2K26 version first, otherwise one version tagged with its target. Failures leave the
        /// XAML default labels.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                await _supabaseService.CheckForUpdatesAsync(_gamePath);
                
                if (_supabaseService.LatestVersion != null)
                {
                    HookVersionLabel.Text = $"v{_supabaseService.LatestVersion.Version}";
                }
                
                var v26 = _supabaseService.LatestCakeView26Version;
                var v25 = _supabaseService.LatestCakeViewVersion;
                if (v26 != null && v25 != null)
                {
                    ViewVersionLabel.Text = $"v{v26.Version} / v{v25.Version}";
                }
                else if (v26 != null)
                {
                    ViewVersionLabel.Text = $"v{v26.Version} (2K26)";
                }
                else if (v25 != null)
                {
                    ViewVersionLabel.Text = $"v{v25.Version} (2K25)";
                }
            }
            catch { }
        }

        /// <summary>
        /// DragMove only works while the left button is down and throws otherwise, so the state is
        /// checked and any exception ignored; ClickCount 1 keeps double-clicks from starting a
        /// drag.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1 && e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { }
            }
        }

        // Hidden dev panel access sequence is handled alongside the other shortcuts.
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Sequence mode takes priority when active
            if (ObfuscationCore.IsInSequenceMode)
            {
                // Only A to Z are consumed while the sequence is active; other keys, Escape
                // included, fall through to the Escape handling below.
                var c = KeyToChar(e.Key);
                if (c.HasValue)
                {
                    if (ObfuscationCore.ProcessSequenceKey(c.Value))
                        OpenDevPanelSecure();
                    e.Handled = true;
                    return;
                }
                // Non-letter keys are ignored while waiting (prevents false aborts)
            }
            else if (e.Key == Key.D && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
                                     && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                // Ctrl+Shift+D starts the sequence and marks the key handled so it does not reach
                // other handlers.
                ObfuscationCore.BeginAccessSequence();
                e.Handled = true;
                return;
            }

            // Escape closes the changelog first; only a second press leaves the install screen, and
            // not while an install is running (its progress bar shows).
            if (e.Key == Key.Escape)
            {
                // Escape is checked in this order: close the changelog if open, otherwise go back,
                // but only from the install screen and only while the progress bar is hidden,
                // which is how a running install blocks it.
                if (_changelogVisible)
                {
                    ToggleChangelog();
                }
                else if (InstallScreen.Visibility == Visibility.Visible && ProgressBar.Visibility != Visibility.Visible)
                {
                    GoBackToSelection();
                }
            }
        }

        /// <summary>
        /// Maps letter keys to lowercase characters; digits, numpad and every other key return
        /// null, which the caller treats as not part of the sequence.
        /// </summary>
        private static char? KeyToChar(Key key)
        {
            return key switch
            {
                Key.A => 'a',
                Key.B => 'b',
                Key.C => 'c',
                Key.D => 'd',
                Key.E => 'e',
                Key.F => 'f',
                Key.G => 'g',
                Key.H => 'h',
                Key.I => 'i',
                Key.J => 'j',
                Key.K => 'k',
                Key.L => 'l',
                Key.M => 'm',
                Key.N => 'n',
                Key.O => 'o',
                Key.P => 'p',
                Key.Q => 'q',
                Key.R => 'r',
                Key.S => 's',
                Key.T => 't',
                Key.U => 'u',
                Key.V => 'v',
                Key.W => 'w',
                Key.X => 'x',
                Key.Y => 'y',
                Key.Z => 'z',
                _ => null,
            };
        }

        /// <summary>
        /// Opens the Dev Panel once the access check passes.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OpenDevPanelSecure()
        {
            if (!ObfuscationCore.OpaqueTruth()) return;

            // Shown modally with this window as owner, so the main window is blocked until the
            // panel closes.
            var dev = new DevPanel { Owner = this };
            dev.ShowDialog();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Temp downloads are deleted and both services disposed before closing; closing the window
        /// another way skips this cleanup.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CleanupTempFiles();
            _supabaseService.Dispose();
            _installerUpdateService.Dispose();
            Close();
        }

        /// <summary>
        /// Each file is deleted independently and delete failures are ignored, so a locked first
        /// file does not prevent trying the second.
        /// </summary>
        private void CleanupTempFiles()
        {
            if (!string.IsNullOrEmpty(_downloadedZipPath) && File.Exists(_downloadedZipPath))
            {
                try { File.Delete(_downloadedZipPath); } catch { }
            }
            if (!string.IsNullOrEmpty(_downloadedCakeViewZipPath) && File.Exists(_downloadedCakeViewZipPath))
            {
                try { File.Delete(_downloadedCakeViewZipPath); } catch { }
            }
        }

        // Card click handlers
        private void CakeHookCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it bubbling to parent handlers after the card has
            // been chosen.
            e.Handled = true;
            SelectInstallMode(InstallMode.CakeHook, CakeHookCard);
        }

        private void CakeViewCard_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SelectInstallMode(InstallMode.CakeView, CakeViewCard);
        }

        private void BundleCard_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SelectInstallMode(InstallMode.Bundle, BundleCard);
        }

        /// <summary>
        /// Only Border senders get the hover effect; other elements wired to this handler are
        /// ignored.
        /// </summary>
        private void Card_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Border card)
            {
                AnimateCardHover(card, true);
            }
        }

        private void Card_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Border card)
            {
                AnimateCardHover(card, false);
            }
        }

        /// <summary>
        /// Expects the card's RenderTransform to be a TransformGroup with the ScaleTransform at
        /// index 0 and the TranslateTransform at index 1; with fewer than two children only the
        /// border and glow change.
        /// </summary>
        private void AnimateCardHover(Border card, bool entering)
        {
            var duration = TimeSpan.FromMilliseconds(200);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };

            // Get the scale transform from the card's render transform
            ScaleTransform? scale = null;
            TranslateTransform? translate = null;
            
            if (card.RenderTransform is TransformGroup group && group.Children.Count > 1)
            {
                scale = group.Children[0] as ScaleTransform;
                translate = group.Children[1] as TranslateTransform;
            }

            if (entering)
            {
                // Add subtle border glow effect
                var glowColor = Color.FromRgb(74, 222, 128);
                var glowBrush = new SolidColorBrush(glowColor);
                card.BorderBrush = glowBrush;
                card.BorderThickness = new Thickness(2);

                // Add drop shadow with glow
                var shadowEffect = new DropShadowEffect
                {
                    Color = glowColor,
                    BlurRadius = 15,
                    ShadowDepth = 0,
                    Opacity = 0.7
                };
                card.Effect = shadowEffect;

                // Animate the glow intensity with a subtle pulse
                var glowAnimation = new DoubleAnimation(15, 25, TimeSpan.FromMilliseconds(400))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                shadowEffect.BeginAnimation(DropShadowEffect.BlurRadiusProperty, glowAnimation);

                // Subtle scale on hover
                if (scale != null)
                {
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    // Starting from the current ScaleX rather than a fixed 1 avoids a jump when
                    // the pointer enters mid-way through another scale animation.
                    var scaleAnimation = new DoubleAnimation(scale.ScaleX, 1.05, duration) { EasingFunction = ease };
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation.Clone());
                }
            }
            else
            {
                // Reset border
                card.BorderBrush = FindResource("BorderBrush") as Brush;
                card.BorderThickness = new Thickness(1);
                
                // Remove glow effect
                card.Effect = null;

                if (scale != null)
                {
                    // Clear any running animations first
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    
                    // Animate back to normal
                    var scaleAnimation = new DoubleAnimation(scale.ScaleX, 1, duration) { EasingFunction = ease };
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation.Clone());
                }
                
                // Also reset translate in case shake left it displaced
                if (translate != null)
                {
                    // Clearing the animation before setting 0 is needed because a held animation
                    // would otherwise keep overriding the local value.
                    translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
                    translate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
                    translate.X = 0;
                    translate.Y = 0;
                }
            }
        }

        private void PlayShakeAnimation(Border card)
        {
            TranslateTransform? translate = null;
            if (card.RenderTransform is TransformGroup group && group.Children.Count > 1)
            {
                translate = group.Children[1] as TranslateTransform;
            }

            if (translate == null) return;

            // More noticeable shake for selection feedback
            var shakeAnimation = new DoubleAnimationUsingKeyFrames();
            shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(-4, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(40))));
            shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(4, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
            shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(-3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
            shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(160))));
            shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
            shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(240))));

            var verticalShake = new DoubleAnimationUsingKeyFrames();
            verticalShake.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            verticalShake.KeyFrames.Add(new LinearDoubleKeyFrame(-2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(60))));
            verticalShake.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
            verticalShake.KeyFrames.Add(new LinearDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));
            verticalShake.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(240))));

            translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, shakeAnimation);
            translate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, verticalShake);
        }

        /// <summary>
        /// The mode is stored before the animation so the completion callback configures the
        /// install screen for the right mode.
        /// </summary>
        private void SelectInstallMode(InstallMode mode, Border card)
        {
            _installMode = mode;
            
            // Simple, clean card selection animation
            AnimateCardSelection(card, () => TransitionToInstallScreen());
        }

        /// <summary>
        /// Gives the clicked card a green border and glow, then pulses its scale 1.0 to 1.08 and
        /// back over 150 ms each way; about 100 ms after the scale-down completes, onComplete runs,
        /// roughly 400 ms after the click. Without a ScaleTransform at index 0, onComplete runs at
        /// once.
        /// </summary>
        private void AnimateCardSelection(Border selectedCard, Action onComplete)
        {
            var duration = TimeSpan.FromMilliseconds(150);
            
            // Add subtle glow/highlight to selected card
            var glowColor = Color.FromRgb(74, 222, 128); // Green glow
            selectedCard.BorderBrush = new SolidColorBrush(glowColor);
            selectedCard.BorderThickness = new Thickness(2);
            selectedCard.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = glowColor,
                BlurRadius = 20,
                ShadowDepth = 0,
                Opacity = 0.7
            };
            
            // Get scale transform
            ScaleTransform? scale = null;
            if (selectedCard.RenderTransform is TransformGroup group && group.Children.Count > 0)
            {
                scale = group.Children[0] as ScaleTransform;
            }
            
            if (scale == null)
            {
                onComplete();
                return;
            }
            
            // Simple scale pulse animation
            var scaleUp = new DoubleAnimation(1.0, 1.08, duration);
            
            var scaleDown = new DoubleAnimation(1.08, 1.0, duration);
            // BeginTime delays the scale-down until the 150 ms scale-up has finished.
            scaleDown.BeginTime = duration; // Start after scale up completes
            
            // A one-shot DispatcherTimer adds the pause and is stopped in its own tick so
            // onComplete runs only once.
            scaleDown.Completed += (s, e) =>
            {
                // Small delay then transition
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                timer.Tick += (ts, te) =>
                {
                    timer.Stop();
                    onComplete();
                };
                timer.Start();
            };
            
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleUp);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleUp);
            // Composed, so the scale-down waits its BeginTime on top of the running scale-up.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown, HandoffBehavior.Compose);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDown, HandoffBehavior.Compose);
        }

        /// <summary>
        /// Content is configured before the fade so the install screen is ready when it becomes
        /// visible. The selection screen fades out over 250 ms, then the install screen fades in
        /// over another 250 ms, while the window resizes from 600x520 to 500x560 (or 500x640 for
        /// Bundle) during the first 250 ms.
        /// </summary>
        private void TransitionToInstallScreen()
        {
            var duration = TimeSpan.FromMilliseconds(250);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };


            // Setup install screen content
            ConfigureInstallScreen();

            // Determine target height
            double targetHeight = _installMode == InstallMode.Bundle ? INSTALL_HEIGHT_BUNDLE : INSTALL_HEIGHT_BASE;

            // Animate selection screen out
            var fadeOut = new DoubleAnimation(1, 0, duration);
            fadeOut.Completed += (s, e) =>
            {
                SelectionScreen.Visibility = Visibility.Collapsed;
                InstallScreen.Visibility = Visibility.Visible;
                InstallScreen.Opacity = 0;
                
                var fadeIn = new DoubleAnimation(0, 1, duration);
                InstallScreen.BeginAnimation(OpacityProperty, fadeIn);
            };

            // The width and height animations hold their end values, so later reads of Width and
            // Height return the animated sizes.
            SelectionScreen.BeginAnimation(OpacityProperty, fadeOut);

            // Smooth resize animation
            var widthAnimation = new DoubleAnimation(SELECTION_WIDTH, INSTALL_WIDTH, duration)
            {
                EasingFunction = ease
            };

            var heightAnimation = new DoubleAnimation(SELECTION_HEIGHT, targetHeight, duration)
            {
                EasingFunction = ease
            };

            BeginAnimation(WidthProperty, widthAnimation);
            BeginAnimation(HeightProperty, heightAnimation);
        }

        /// <summary>
        /// Sets which panels, labels and version badge match the current mode and target, then
        /// calls UpdateInstallUI so the status line and button state agree with the new layout. It
        /// is called again on every target change to refresh the CakeView badge.
        /// </summary>
        private void ConfigureInstallScreen()
        {
            // Ensure logo shows correctly
            EnsureInstallScreenLogo();
            
            // Show version badge for all modes initially
            VersionBadge.Visibility = Visibility.Visible;

            // Target selector visibility
            bool isLegionMode = _installMode == InstallMode.CakeView || _installMode == InstallMode.Bundle;
            // The target pills show only for CakeView and Bundle; in CakeHook mode they are
            // hidden, but CurrentGameExecutable still uses whatever target was last selected.
            TargetSelectorPanel.Visibility = isLegionMode ? Visibility.Visible : Visibility.Collapsed;

            if (isLegionMode)
            {
                UpdateTargetPillStyles();
            }

            switch (_installMode)
            {
                case InstallMode.CakeHook:
                    InstallTitle.Text = "CakeHook";
                    CakeHookLocationPanel.Visibility = Visibility.Visible;
                    CakeHookLocationLabel.Text = "INSTALL LOCATION";
                    CakeViewLocationPanel.Visibility = Visibility.Collapsed;
                    CustomPackagePanel.Visibility = Visibility.Visible;
                    InstallButton.Content = "Install CakeHook";
                    
                    // Update version badge
                    if (_supabaseService.LatestVersion != null)
                    {
                        BadgeVersionText.Text = $"v{_supabaseService.LatestVersion.Version}";
                        ChangelogHeader.Text = $"What's new in v{_supabaseService.LatestVersion.Version}";
                        ChangelogDate.Text = _supabaseService.LatestVersion.ReleaseDate;
                        ChangelogText.Text = _supabaseService.LatestVersion.Changelog ?? "No changelog available.";
                    }
                    else
                    {
                        VersionBadge.Visibility = Visibility.Collapsed;
                    }
                    break;

                case InstallMode.CakeView:
                    InstallTitle.Text = "CakeView";
                    CakeHookLocationPanel.Visibility = Visibility.Collapsed;
                    CakeViewLocationPanel.Visibility = Visibility.Visible;
                    CustomPackagePanel.Visibility = Visibility.Collapsed;
                    InstallButton.Content = "Install CakeView";
                    
                    // Update version badge for selected target
                    var targetVersion = _selectedTarget == GameTarget.WWE2K26
                        ? _supabaseService.LatestCakeView26Version
                        : _supabaseService.LatestCakeViewVersion;
                    if (targetVersion != null)
                    {
                        BadgeVersionText.Text = $"v{targetVersion.Version}";
                        ChangelogHeader.Text = $"What's new in v{targetVersion.Version}";
                        ChangelogDate.Text = targetVersion.ReleaseDate;
                        ChangelogText.Text = targetVersion.Changelog ?? "No changelog available.";
                    }
                    else
                    {
                        VersionBadge.Visibility = Visibility.Collapsed;
                    }
                    break;

                case InstallMode.Bundle:
                    InstallTitle.Text = "Bundle";
                    CakeHookLocationPanel.Visibility = Visibility.Visible;
                    CakeHookLocationLabel.Text = "CAKEHOOK INSTALL LOCATION";
                    CakeViewLocationPanel.Visibility = Visibility.Visible;
                    CustomPackagePanel.Visibility = Visibility.Collapsed;
                    InstallButton.Content = "Install Bundle";
                    
                    // Update version badge
                    if (_supabaseService.LatestVersion != null)
                    {
                        BadgeVersionText.Text = $"v{_supabaseService.LatestVersion.Version}";
                        ChangelogHeader.Text = $"What's new in v{_supabaseService.LatestVersion.Version}";
                        ChangelogDate.Text = _supabaseService.LatestVersion.ReleaseDate;
                        ChangelogText.Text = _supabaseService.LatestVersion.Changelog ?? "No changelog available.";
                    }
                    else
                    {
                        VersionBadge.Visibility = Visibility.Collapsed;
                    }
                    break;
            }

            UpdateInstallUI();
        }

        /// <summary>
        /// A click on the pill that is already selected returns early, so no revalidation or
        /// reconfiguration happens.
        /// </summary>
        private void Target25Pill_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (_selectedTarget == GameTarget.WWE2K25) return;
            _selectedTarget = GameTarget.WWE2K25;
            OnTargetChanged();
        }

        private void Target26Pill_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (_selectedTarget == GameTarget.WWE2K26) return;
            _selectedTarget = GameTarget.WWE2K26;
            OnTargetChanged();
        }

        /// <summary>
        /// Revalidates an already-chosen game folder against the new target's executable and
        /// restyles the pills. ConfigureInstallScreen then reruns UpdateInstallUI, whose status
        /// replaces the "not found" text ValidateGameFolder may have set; the path text itself
        /// stays "Invalid folder".
        /// </summary>
        private void OnTargetChanged()
        {
            UpdateTargetPillStyles();

            // If a game folder is already selected, re-validate for the new executable
            if (!string.IsNullOrEmpty(_gamePath))
            {
                ValidateGameFolder();
            }

            // Update game path display prompt
            if (string.IsNullOrEmpty(_gamePath))
            {
                GamePathTextBlock.Text = $"Select {_selectedTarget.ToDisplay()} folder...";
            }

            ConfigureInstallScreen();
        }

        /// <summary>
        /// Selected pill gets the accent background and white text; the other gets a transparent
        /// background and muted text.
        /// </summary>
        private void UpdateTargetPillStyles()
        {
            var accentBrush = FindResource("AccentBrush") as Brush;
            var textMuted = FindResource("TextMutedBrush") as Brush;
            var transparent = Brushes.Transparent;

            if (_selectedTarget == GameTarget.WWE2K25)
            {
                Target25Pill.Background = accentBrush;
                Target25PillText.Foreground = Brushes.White;
                Target26Pill.Background = transparent;
                Target26PillText.Foreground = textMuted;
            }
            else
            {
                Target25Pill.Background = transparent;
                Target25PillText.Foreground = textMuted;
                Target26Pill.Background = accentBrush;
                Target26PillText.Foreground = Brushes.White;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            GoBackToSelection();
        }

        /// <summary>
        /// Closes the changelog first so its width is not left in place, then fades the install
        /// screen out, resets the cards, fades the selection screen back in and resizes the window
        /// to 600x520. The mode, chosen paths, custom zip and success state are cleared; the
        /// selected target is kept.
        /// </summary>
        private void GoBackToSelection()
        {
            if (_changelogVisible)
            {
                ToggleChangelog();
            }

            var duration = TimeSpan.FromMilliseconds(250);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };

            // Fade out install screen
            var fadeOut = new DoubleAnimation(1, 0, duration);
            fadeOut.Completed += (s, e) =>
            {
                InstallScreen.Visibility = Visibility.Collapsed;
                
                // Reset all cards to default state COMPLETELY
                ResetCardsCompletely();
                
                // Now show and fade in the selection screen
                SelectionScreen.Visibility = Visibility.Visible;
                SelectionScreen.Opacity = 0;
                
                var fadeIn = new DoubleAnimation(0, 1, duration);
                SelectionScreen.BeginAnimation(OpacityProperty, fadeIn);
                
                // Skip entrance animations when going back
            };

            InstallScreen.BeginAnimation(OpacityProperty, fadeOut);

            // Smooth resize back to selection
            var widthAnimation = new DoubleAnimation(Width, SELECTION_WIDTH, duration)
            {
                EasingFunction = ease
            };

            var heightAnimation = new DoubleAnimation(Height, SELECTION_HEIGHT, duration)
            {
                EasingFunction = ease
            };

            BeginAnimation(WidthProperty, widthAnimation);
            BeginAnimation(HeightProperty, heightAnimation);

            // Reset install mode
            _installMode = InstallMode.None;
            
            // Reset success state
            SuccessState.Visibility = Visibility.Collapsed;
            InstallButton.Visibility = Visibility.Visible;
            StatusTextBlock.Visibility = Visibility.Visible;
            ProgressBar.Visibility = Visibility.Collapsed;
            // Install may have disabled Back; re-enabling it here returns the screen to a usable
            // state for the next visit.
            BackButton.IsEnabled = true;
            
            // Clear selections
            GamePathTextBlock.Text = $"Select {_selectedTarget.ToDisplay()} folder...";
            GamePathTextBlock.Foreground = FindResource("TextMutedBrush") as Brush;
            CakeViewPathTextBlock.Text = "Select folder...";
            CakeViewPathTextBlock.Foreground = FindResource("TextMutedBrush") as Brush;
            _gamePath = null;
            _cakeViewPath = null;
            _customZipPath = null;
            UseCustomZipCheckBox.IsChecked = false;
            CustomZipBorder.Visibility = Visibility.Collapsed;
            ZipPathTextBlock.Text = "Select zip...";
            ZipPathTextBlock.Foreground = FindResource("TextMutedBrush") as Brush;
            // Starts disabled because every path was just cleared; UpdateInstallUI enables it
            // again once the required selections are made.
            InstallButton.IsEnabled = false;
        }

        /// <summary>
        /// Runs inside the fade-out completion, so the cards are restored while the selection
        /// screen is still collapsed and never seen in their selected or hovered state.
        /// </summary>
        private void ResetCardsCompletely()
        {
            var defaultBorder = FindResource("BorderBrush") as Brush;
            
            // Stop all running animations first
            SelectionHeader.BeginAnimation(OpacityProperty, null);
            HeaderTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            
            // Reset header
            SelectionHeader.Opacity = 1;
            HeaderTranslate.Y = 0;
            
            // Reset CakeHook card
            ResetSingleCard(CakeHookCard, HookCardScale, HookCardTranslate, defaultBorder);
            
            // Reset CakeView card
            ResetSingleCard(CakeViewCard, ViewCardScale, ViewCardTranslate, defaultBorder);
            
            // Reset Bundle card
            ResetSingleCard(BundleCard, BundleCardScale, BundleCardTranslate, defaultBorder);
        }

        /// <summary>
        /// Animations are cleared before setting values because any held animation (entrance,
        /// hover, selection pulse) would otherwise override the local values; the card ends fully
        /// visible at scale 1 with the default border and no effect.
        /// </summary>
        private void ResetSingleCard(Border card, ScaleTransform scale, System.Windows.Media.TranslateTransform translate, Brush? defaultBorder)
        {
            // Clear all animations
            card.BeginAnimation(OpacityProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            translate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            
            // Set to normal state directly (NOT hidden - show all cards)
            card.Opacity = 1;
            scale.ScaleX = 1;
            scale.ScaleY = 1;
            translate.X = 0;
            translate.Y = 0;
            card.BorderBrush = defaultBorder;
            card.BorderThickness = new Thickness(1);
            card.Effect = null;
        }

        private void ResetCardStyles()
        {
            var defaultBorder = FindResource("BorderBrush") as Brush;
            
            // CakeHook card
            ResetSingleCard(CakeHookCard, HookCardScale, HookCardTranslate, defaultBorder);
            
            // CakeView card
            ResetSingleCard(CakeViewCard, ViewCardScale, ViewCardTranslate, defaultBorder);
            
            // Bundle card
            ResetSingleCard(BundleCard, BundleCardScale, BundleCardTranslate, defaultBorder);
        }

        /// <summary>
        /// The path is stored before validation, so an invalid folder still replaces a previously
        /// valid one.
        /// </summary>
        private void BrowseGameButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = $"Select {_selectedTarget.ToDisplay()} Installation Folder"
            };

            if (dialog.ShowDialog() == true)
            {
                _gamePath = dialog.FolderName;
                ValidateGameFolder();
            }
        }

        private void BrowseCakeViewButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Select CakeView Installation Folder"
            };

            // Long paths are shortened for display: anything over 35 characters becomes "..." plus
            // the last 32 characters, so a 50-character path shows characters 18 to 49 and stays
            // 35 long.
            if (dialog.ShowDialog() == true)
            {
                _cakeViewPath = dialog.FolderName;
                var displayPath = _cakeViewPath;
                if (displayPath.Length > 35)
                    displayPath = "..." + displayPath.Substring(displayPath.Length - 32);
                CakeViewPathTextBlock.Text = displayPath;
                CakeViewPathTextBlock.Foreground = FindResource("TextBrush") as Brush;
                UpdateInstallUI();
            }
        }

        /// <summary>
        /// Checks only that the target's executable exists directly in the chosen folder. A valid
        /// folder shows the shortened path and reruns UpdateInstallUI; an invalid one shows red
        /// "Invalid folder", an error status and a disabled Install button.
        /// </summary>
        private void ValidateGameFolder()
        {
            if (string.IsNullOrEmpty(_gamePath)) return;

            var hasGame = File.Exists(Path.Combine(_gamePath, CurrentGameExecutable));

            if (hasGame)
            {
                var displayPath = _gamePath;
                if (displayPath.Length > 35)
                    displayPath = "..." + displayPath.Substring(displayPath.Length - 32);
                GamePathTextBlock.Text = displayPath;
                GamePathTextBlock.Foreground = FindResource("TextBrush") as Brush;
                UpdateInstallUI();
            }
            else
            {
                GamePathTextBlock.Text = "Invalid folder";
                GamePathTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                SetStatus($"{CurrentGameExecutable} not found", StatusType.Error);
                InstallButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Unticking discards the chosen package, so ticking again requires a new selection;
        /// UpdateInstallUI then re-evaluates which package source can be used.
        /// </summary>
        private void UseCustomZipCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            var useCustom = UseCustomZipCheckBox.IsChecked == true;
            CustomZipBorder.Visibility = useCustom ? Visibility.Visible : Visibility.Collapsed;
            
            if (!useCustom)
            {
                _customZipPath = null;
                ZipPathTextBlock.Text = "Select zip...";
                ZipPathTextBlock.Foreground = FindResource("TextMutedBrush") as Brush;
            }
            UpdateInstallUI();
        }

        private void BrowseZipButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select CakeHook Package",
                Filter = "ZIP files (*.zip)|*.zip",
                FilterIndex = 1
            };

            if (dialog.ShowDialog() == true)
            {
                _customZipPath = dialog.FileName;
                ZipPathTextBlock.Text = Path.GetFileName(_customZipPath);
                ZipPathTextBlock.Foreground = FindResource("TextBrush") as Brush;
                UpdateInstallUI();
            }
        }

        private void VersionBadge_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ToggleChangelog();
        }

        /// <summary>
        /// Widens the window and column by CHANGELOG_WIDTH when opening and narrows them by the
        /// same amount when closing, starting from the current width, so the open and close calls
        /// must alternate to return to the original size. On close the panel is collapsed only
        /// after the shrink completes so its content stays visible while it slides away.
        /// </summary>
        private void ToggleChangelog()
        {
            _changelogVisible = !_changelogVisible;
            
            var duration = TimeSpan.FromMilliseconds(250);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            var currentWidth = Width;
            
            if (_changelogVisible)
            {
                // Show changelog panel
                ChangelogPanel.Visibility = Visibility.Visible;
                BadgeActionText.Text = " · Hide changelog";
                
                // Animate window width
                var widthExpand = new DoubleAnimation(currentWidth, currentWidth + CHANGELOG_WIDTH, duration)
                {
                    EasingFunction = ease
                };
                BeginAnimation(WidthProperty, widthExpand);
                
                // Animate column width
                var columnWidth = new GridLengthAnimation
                {
                    From = new GridLength(0),
                    To = new GridLength(CHANGELOG_WIDTH),
                    Duration = duration,
                    EasingFunction = ease
                };
                ChangelogColumn.BeginAnimation(ColumnDefinition.WidthProperty, columnWidth);
                
                // Fade in changelog
                var fadeIn = new DoubleAnimation(0, 1, duration);
                ChangelogPanel.BeginAnimation(OpacityProperty, fadeIn);
            }
            else
            {
                BadgeActionText.Text = " · Show changelog";
                
                // Animate window width back
                var widthShrink = new DoubleAnimation(currentWidth, currentWidth - CHANGELOG_WIDTH, duration)
                {
                    EasingFunction = ease
                };
                widthShrink.Completed += (s, e) =>
                {
                    ChangelogPanel.Visibility = Visibility.Collapsed;
                };
                BeginAnimation(WidthProperty, widthShrink);
                
                // Animate column width back
                var columnWidth = new GridLengthAnimation
                {
                    From = new GridLength(CHANGELOG_WIDTH),
                    To = new GridLength(0),
                    Duration = duration,
                    EasingFunction = ease
                };
                ChangelogColumn.BeginAnimation(ColumnDefinition.WidthProperty, columnWidth);
            }
        }

        /// <summary>
        /// Decides per mode whether Install is enabled and what the status line says, checking
        /// conditions in a fixed order so the first missing requirement is reported. With
        /// InstallMode.None no case matches and the button stays disabled with the default text.
        /// </summary>
        private void UpdateInstallUI()
        {
            bool canInstall = false;
            string statusText = "Select install location to continue";
            StatusType statusType = StatusType.Normal;

            switch (_installMode)
            {
                case InstallMode.CakeHook:
                    // The executable is checked on disk again here, so a folder that lost its
                    // executable since browsing disables Install.
                    var hasGame = !string.IsNullOrEmpty(_gamePath) && 
                                   File.Exists(Path.Combine(_gamePath, CurrentGameExecutable));
                    var hasCustomZip = UseCustomZipCheckBox.IsChecked == true && !string.IsNullOrEmpty(_customZipPath);
                    var hasOnlineRelease = _supabaseService.LatestVersion != null;
                    var hasLocalZip = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cakehook.zip"));
                    // A package counts as available from a ticked custom zip, an online release or
                    // cakehook.zip beside the executable; the order used at install time is
                    // custom, then online, then local.
                    var canGetPackage = hasCustomZip || hasOnlineRelease || hasLocalZip;

                    if (!hasGame)
                    {
                        statusText = $"Select {_selectedTarget.ToDisplay()} folder to continue";
                    }
                    else if (UseCustomZipCheckBox.IsChecked == true && !hasCustomZip)
                    {
                        statusText = "Select a package file";
                    }
                    else if (!canGetPackage)
                    {
                        statusText = "No package available";
                        statusType = StatusType.Error;
                    }
                    else
                    {
                        statusText = "Ready to install";
                        statusType = StatusType.Success;
                        canInstall = true;
                    }
                    break;

                case InstallMode.CakeView:
                    // CakeView mode needs no game folder; it only needs a destination and a
                    // package for the selected target, online or as cakeview.zip / cakeview_26.zip
                    // beside the executable.
                    var hasViewPath = !string.IsNullOrEmpty(_cakeViewPath);
                    var has25View = _supabaseService.CakeViewAvailable || File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cakeview.zip"));
                    var has26View = _supabaseService.CakeView26Available || File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cakeview_26.zip"));
                    var hasCakeViewForTarget = _selectedTarget == GameTarget.WWE2K26 ? has26View : has25View;
                    var canGetCakeView = hasCakeViewForTarget;

                    if (!hasViewPath)
                    {
                        statusText = "Select install location to continue";
                    }
                    else if (!canGetCakeView)
                    {
                        statusText = $"CakeView for {_selectedTarget.ToShortDisplay()} not available";
                        statusType = StatusType.Error;
                    }
                    else
                    {
                        statusText = "Ready to install";
                        statusType = StatusType.Success;
                        canInstall = true;
                    }
                    break;

                case InstallMode.Bundle:
                    // Bundle requires all of: a valid game folder, a CakeView destination, a
                    // CakeHook package and a CakeView package for the selected target; the custom
                    // zip is not considered because its panel is hidden in this mode.
                    var bundleHasGame = !string.IsNullOrEmpty(_gamePath) && 
                                        File.Exists(Path.Combine(_gamePath, CurrentGameExecutable));
                    var bundleHasViewPath = !string.IsNullOrEmpty(_cakeViewPath);
                    var bundleHasHook = _supabaseService.LatestVersion != null || 
                                         File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cakehook.zip"));
                    var bundleHasView25 = _supabaseService.CakeViewAvailable || 
                                          File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cakeview.zip"));
                    var bundleHasView26 = _supabaseService.CakeView26Available ||
                                          File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cakeview_26.zip"));
                    var bundleHasViewForTarget = _selectedTarget == GameTarget.WWE2K26 ? bundleHasView26 : bundleHasView25;

                    if (!bundleHasGame)
                    {
                        statusText = $"Select {_selectedTarget.ToDisplay()} folder to continue";
                    }
                    else if (!bundleHasViewPath)
                    {
                        statusText = "Select CakeView location to continue";
                    }
                    else if (!bundleHasHook || !bundleHasViewForTarget)
                    {
                        statusText = "Package not available";
                        statusType = StatusType.Error;
                    }
                    else
                    {
                        statusText = "Ready to install";
                        statusType = StatusType.Success;
                        canInstall = true;
                    }
                    break;
            }

            InstallButton.IsEnabled = canInstall;
            SetStatus(statusText, statusType);
        }

        /// <summary>
        /// Maps the status kind to a colour: success uses the SuccessBrush resource with a light
        /// green fallback, errors red, progress amber, and anything else the muted text brush with
        /// a gray fallback.
        /// </summary>
        private void SetStatus(string text, StatusType type)
        {
            StatusTextBlock.Text = text;
            StatusTextBlock.Foreground = type switch
            {
                StatusType.Success => FindResource("SuccessBrush") as Brush ?? Brushes.LightGreen,
                StatusType.Error => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                StatusType.Progress => new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                _ => FindResource("TextMutedBrush") as Brush ?? Brushes.Gray
            };
        }

        /// <summary>
        /// Async void event handler. Install and Back are disabled and the progress bar shown
        /// before anything awaits, which also blocks Escape navigation. Any exception from the
        /// install is shown as "Failed: message" and the buttons re-enabled for a retry; success
        /// hides the button and fades in the success panel.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            InstallButton.IsEnabled = false;
            BackButton.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;
            ProgressBar.IsIndeterminate = true;
            
            // The changelog is closed so the window is at its normal width while installing.
            if (_changelogVisible)
            {
                ToggleChangelog();
            }

            try
            {
                await PerformInstallationAsync();
                // Don't set IsIndeterminate = false here - let it continue during success animation
                StatusTextBlock.Visibility = Visibility.Collapsed;
                ProgressBar.Visibility = Visibility.Collapsed;
                ConfigureSuccessState();
            
            InstallButton.Visibility = Visibility.Collapsed;
            SuccessState.Opacity = 0;
            SuccessState.Visibility = Visibility.Visible;
            
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));
            SuccessState.BeginAnimation(OpacityProperty, fadeIn);
        }
        catch (Exception ex)
        {
            SetStatus($"Failed: {ex.Message}", StatusType.Error);
            ProgressBar.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = true;
            BackButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Only the text is set here; InstallButton_Click makes the panel visible and fades it in.
    /// </summary>
    private void ConfigureSuccessState()
    {
        switch (_installMode)
        {
            case InstallMode.CakeHook:
                SuccessText.Text = "CakeHook Installed!";
                SuccessSubtext.Text = $"Ready to launch {_selectedTarget.ToDisplay()}";
                break;
            case InstallMode.CakeView:
                SuccessText.Text = "CakeView Installed!";
                SuccessSubtext.Text = "Ready to use";
                break;
            case InstallMode.Bundle:
                SuccessText.Text = "Bundle Installed!";
                SuccessSubtext.Text = "CakeHook and CakeView ready";
                break;
        }
    }

    /// <summary>
    /// Every path reaching here was gated by UpdateInstallUI, which is why _cakeViewPath is
    /// asserted non-null. In Bundle mode a CakeHook failure throws before CakeView is attempted.
    /// </summary>
    private async Task PerformInstallationAsync()
        {
            switch (_installMode)
            {
                case InstallMode.CakeHook:
                    await InstallCakeHookAsync();
                    break;
                case InstallMode.CakeView:
                    await InstallCakeViewAsync(_cakeViewPath!);
                    break;
                case InstallMode.Bundle:
                    // Step 1: Install CakeHook FIRST (creates the folder structure)
                    await InstallCakeHookAsync();
                    // Step 2: Install CakeView AFTER (writes into the recreated folder)
                    await InstallCakeViewAsync(_cakeViewPath!);
                    break;
            }
        }

        /// <summary>
        /// Order: get the package, clean the old install, extract it, record the version, then
        /// remember the folder, so a failed download leaves the old install in place. File work
        /// runs on the thread pool so the UI keeps animating.
        /// </summary>
        private async Task InstallCakeHookAsync()
        {
            var isCustomZip = UseCustomZipCheckBox.IsChecked == true;
            var zipPath = await GetCakeHookZipAsync(isCustomZip);

            SetStatus("Cleaning up...", StatusType.Progress);
            await Task.Run(() => CleanupExistingInstallation());

            SetStatus("Extracting CakeHook...", StatusType.Progress);
            await Task.Run(() => ExtractZipStrippingRoot(zipPath, _gamePath!));

            // Records "custom" for a user-chosen zip, the online version number when release data
            // exists, and "local" otherwise.
            var version = !isCustomZip ? (_supabaseService.LatestVersion?.Version ?? "local") : "custom";
            await Task.Run(() => _supabaseService.SaveInstalledVersion(_gamePath!, version));
            // The remembered target comes from which executable is in the folder (WWE2K26 if its
            // executable is present, otherwise WWE2K25), not from the selected pill.
            InstallerStateService.RememberGamePath(
                File.Exists(Path.Combine(_gamePath!, GameTarget.WWE2K26.ToExeName()))
                    ? GameTarget.WWE2K26
                    : GameTarget.WWE2K25,
                _gamePath!);
        }

        /// <summary>
        /// Removes the plugins folder recursively and every dinput8.dll anywhere under the game
        /// folder. Any delete that fails throws, aborting the install with whatever was already
        /// removed gone.
        /// </summary>
        private void CleanupExistingInstallation()
        {
            var pluginsPath = Path.Combine(_gamePath!, "plugins");
            if (Directory.Exists(pluginsPath)) Directory.Delete(pluginsPath, true);
            var dinput8Files = Directory.GetFiles(_gamePath!, "dinput8.dll", SearchOption.AllDirectories);
            foreach (var file in dinput8Files) File.Delete(file);
        }

        /// <summary>
        /// Picks the package in order: a chosen custom zip, then an online download when release
        /// data exists, then cakehook.zip beside the executable. When an online release exists but
        /// the download returns nothing, it throws rather than falling back to the local zip.
        /// </summary>
        private async Task<string> GetCakeHookZipAsync(bool isCustomZip)
        {
            if (isCustomZip && !string.IsNullOrEmpty(_customZipPath))
                return _customZipPath;

            if (_supabaseService.LatestVersion != null)
            {
                Dispatcher.Invoke(() =>
                {
                    SetStatus("Downloading CakeHook...", StatusType.Progress);
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Value = 0;
                });

                // Same percentage calculation as the installer download: 3,000,000 of 12,000,000
                // bytes shows 25%, and a zero total shows 0%.
                var progress = new Progress<(long downloaded, long total)>(p =>
                {
                    var percent = p.total > 0 ? (double)p.downloaded / p.total * 100 : 0;
                    Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = percent;
                        SetStatus($"Downloading CakeHook... {percent:F0}%", StatusType.Progress);
                    });
                });

                // Kept in the field so the temp file is deleted when the window is closed through
                // the close button.
                _downloadedZipPath = await _supabaseService.DownloadReleaseAsync(progress);
                if (string.IsNullOrEmpty(_downloadedZipPath)) throw new Exception("Download failed");
                return _downloadedZipPath;
            }
            else
            {
                var localZip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cakehook.zip");
                if (File.Exists(localZip)) return localZip;
            }

            throw new FileNotFoundException("No CakeHook package available");
        }

        /// <summary>
        /// Uses the selected target's online release when available and falls back to the target's
        /// local zip (cakeview_26.zip or cakeview.zip) only when the download yields an empty path;
        /// an exception from the download propagates without fallback. The final existence check
        /// covers a download path whose file is missing.
        /// </summary>
        private async Task InstallCakeViewAsync(string destinationPath)
        {
            string? zipPath = null;

            // Try online release for selected target
            bool hasOnlineRelease = _selectedTarget == GameTarget.WWE2K26
                ? _supabaseService.CakeView26Available
                : _supabaseService.CakeViewAvailable;

            if (hasOnlineRelease)
            {
                Dispatcher.Invoke(() =>
                {
                    SetStatus($"Downloading CakeView ({_selectedTarget.ToShortDisplay()})...", StatusType.Progress);
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Value = 0;
                });

                var progress = new Progress<(long downloaded, long total)>(p =>
                {
                    var percent = p.total > 0 ? (double)p.downloaded / p.total * 100 : 0;
                    Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = percent;
                        SetStatus($"Downloading CakeView ({_selectedTarget.ToShortDisplay()})... {percent:F0}%", StatusType.Progress);
                    });
                });

                zipPath = await _supabaseService.DownloadCakeViewAsync(progress, _selectedTarget);
                _downloadedCakeViewZipPath = zipPath;
            }

            // Fallback to local bundled zip
            if (string.IsNullOrEmpty(zipPath))
            {
                var localViewZipName = _selectedTarget == GameTarget.WWE2K26 ? "cakeview_26.zip" : "cakeview.zip";
                var localZip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, localViewZipName);
                if (File.Exists(localZip))
                {
                    zipPath = localZip;
                }
            }

            if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath))
            {
                throw new FileNotFoundException("CakeView package not available");
            }

            Dispatcher.Invoke(() => SetStatus("Extracting CakeView...", StatusType.Progress));
            await Task.Run(() => ExtractZipStrippingRoot(zipPath, destinationPath));
            // Recorded only after extraction succeeds, so a failed extraction leaves the
            // remembered state unchanged.
            InstallerStateService.RememberCakeViewInstall(_selectedTarget, destinationPath);
        }

        /// <summary>
        /// Extracts a zip, automatically stripping the common root folder wrapper if present.
        /// </summary>
        private void ExtractZipStrippingRoot(string zipPath, string destinationPath)
        {
            using var archive = ZipFile.OpenRead(zipPath);
            
            string? rootFolder = null;
            foreach (var entry in archive.Entries)
            {
                // Directory entries have an empty Name and are skipped; folders are created from
                // the file paths during extraction.
                if (string.IsNullOrEmpty(entry.Name)) continue; // Skip directory entries
                
                var parts = entry.FullName.Split('/');
                if (parts.Length > 1)
                {
                    if (rootFolder == null)
                    {
                        rootFolder = parts[0];
                    }
                    else if (rootFolder != parts[0])
                    {
                        rootFolder = null;
                        break;
                    }
                }
                else
                {
                    rootFolder = null;
                    break;
                }
            }

            // A trailing separator is added so the prefix check below cannot match a sibling
            // folder, e.g. a root of C:\Game must not accept C:\GameData\x.dll.
            var destinationRoot = Path.GetFullPath(destinationPath);
            if (!Path.EndsInDirectorySeparator(destinationRoot))
                destinationRoot += Path.DirectorySeparatorChar;

            foreach (var entry in archive.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name)) continue;
                
                var entryPath = entry.FullName;
                if (!string.IsNullOrEmpty(rootFolder) && entryPath.StartsWith(rootFolder + "/"))
                {
                    entryPath = entryPath.Substring(rootFolder.Length + 1);
                }

                if (string.IsNullOrEmpty(entryPath)) continue;

                // The full path is resolved before the check so entries containing ".." segments
                // are compared by where they actually land; anything outside the destination
                // aborts the whole extraction with an IOException.
                var destPath = Path.GetFullPath(Path.Combine(destinationRoot, entryPath));
                if (!destPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException($"Package entry '{entry.FullName}' is outside the destination folder");
                }
                var destDir = Path.GetDirectoryName(destPath);

                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Existing files are overwritten, which is what lets a reinstall or a Bundle's
                // CakeView step replace earlier files in place.
                entry.ExtractToFile(destPath, true);
            }
        }

        /// <summary>
        /// Normal is the default kind and shows the muted text colour; the others pick the colours
        /// in SetStatus.
        /// </summary>
        private enum StatusType { Normal, Success, Error, Progress }
    }
}
