/*
 * Builds the release upload window entirely in code and sends one package per click. The Browse
 * button fills the path box from a file dialog. UploadAsync checks the inputs, makes a VersionInfo
 * stamped with today's UTC date, and picks a SupabaseService upload call from the target's combo
 * index. It then clears the key box and reports the outcome in the status line.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CakeHookInstaller.Models;
using CakeHookInstaller.Services;
using Microsoft.Win32;

namespace CakeHookInstaller
{
    /// <summary>
    /// The release upload window: a package zip, its version, changelog and target (the hook, or the
    /// viewer for 2K25 or 2K26), and the service key, typed in for this upload and never stored.
    /// </summary>
    public class DevPanel : Window
    {
        /// <summary>
        /// The zip path can be typed in or filled by Browse; UploadAsync only checks that the file
        /// exists.
        /// </summary>
        private readonly TextBox _zipBox = new() { Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBox _versionBox = new() { Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBox _changelogBox = new() { Height = 90, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        private readonly ComboBox _targetBox = new() { Margin = new Thickness(0, 0, 0, 8) };
        /// <summary>
        /// A PasswordBox hides what is typed; its Password is read once per upload and cleared
        /// afterwards.
        /// </summary>
        private readonly PasswordBox _keyBox = new() { Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private readonly Button _uploadButton = new() { Content = "Upload", Padding = new Thickness(16, 4, 16, 4) };

        public DevPanel()
        {
            Title = "Release upload";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            // These three items are added in the order that the switch in UploadAsync relies on:
            // index 0 is the hook, 1 is the 2K25 viewer and 2 is the 2K26 viewer.
            _targetBox.Items.Add("CakeHook");
            _targetBox.Items.Add("CakeView " + GameTarget.WWE2K25.ToShortDisplay());
            _targetBox.Items.Add("CakeView " + GameTarget.WWE2K26.ToShortDisplay());
            // Selecting index 0 means the hook is the target until the user changes it.
            _targetBox.SelectedIndex = 0;

            var browse = new Button { Content = "Browse…", Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
            browse.Click += (_, _) =>
            {
                var dlg = new OpenFileDialog { Filter = "Zip packages (*.zip)|*.zip" };
                // ShowDialog returns a nullable bool, so cancelling leaves the current path
                // unchanged.
                if (dlg.ShowDialog(this) == true) _zipBox.Text = dlg.FileName;
            };
            // The handler awaits the upload, so the window stays responsive while the request
            // runs.
            _uploadButton.Click += async (_, _) => await UploadAsync();

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "Package zip" });
            panel.Children.Add(_zipBox);
            panel.Children.Add(browse);
            panel.Children.Add(new TextBlock { Text = "Version" });
            panel.Children.Add(_versionBox);
            panel.Children.Add(new TextBlock { Text = "Changelog" });
            panel.Children.Add(_changelogBox);
            panel.Children.Add(new TextBlock { Text = "Target" });
            panel.Children.Add(_targetBox);
            panel.Children.Add(new TextBlock { Text = "Service key" });
            panel.Children.Add(_keyBox);
            panel.Children.Add(_uploadButton);
            panel.Children.Add(_status);
            Content = panel;
        }

        private async Task UploadAsync()
        {
            // All three checks must pass: the file must exist on disk, the version must not be
            // blank, and the key must not be empty. The changelog is allowed to be empty.
            if (!File.Exists(_zipBox.Text) || string.IsNullOrWhiteSpace(_versionBox.Text) || _keyBox.Password.Length == 0)
            {
                _status.Text = "Choose a zip, and enter a version and the service key.";
                return;
            }
            // The version is trimmed, but the changelog text is stored exactly as typed.
            var info = new VersionInfo
            {
                Version = _versionBox.Text.Trim(),
                Changelog = _changelogBox.Text,
                ReleaseDate = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            };
            // The button is disabled until the awaited call returns, so a second click cannot
            // start a parallel upload.
            _uploadButton.IsEnabled = false;
            _status.Text = "Uploading…";
            // The service is disposed when UploadAsync returns.
            using var service = new SupabaseService();
            // Any index other than 0 or 1 falls to the last arm and uploads a 2K26 viewer package.
            var (success, error) = _targetBox.SelectedIndex switch
            {
                0 => await service.UploadReleaseAsync(_zipBox.Text, info, _keyBox.Password),
                1 => await service.UploadCakeViewAsync(_zipBox.Text, info, _keyBox.Password, GameTarget.WWE2K25),
                _ => await service.UploadCakeViewAsync(_zipBox.Text, info, _keyBox.Password, GameTarget.WWE2K26),
            };
            // The key is cleared whether the upload succeeded or failed, so each new attempt needs
            // it typed again.
            _keyBox.Clear();
            _uploadButton.IsEnabled = true;
            // On failure the status line shows the service's own error text.
            _status.Text = success ? $"Uploaded version {info.Version}." : error;
        }
    }
}
