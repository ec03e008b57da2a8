/*
 * Builds its whole window in code: a list filled from the service's user sharelists, a row of
 * buttons made by the Button helper, and a status line that receives every result and error. The
 * list reloads on Loaded, after a key import and after a claim. Each list item carries its
 * sharelist id in Tag. Update returns that id to the owner through the window's Tag, while Close
 * also returns true but leaves Tag unset, so callers must test Tag.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SDBEditor.Services;

namespace SDBEditor.Views
{
    /// <summary>
    /// The user's sharelists and keys: the list of their uploads, export and import of the secret
    /// keys, and the claim of anonymous uploads by a signed-in account. Choosing "Update selected"
    /// closes it with DialogResult true and Tag = { Action = "Update", SharelistId }.
    /// </summary>
    public class AccountManagerDialog : Window
    {
        private readonly SharelistDatabaseService _service;
        /// <summary>
        /// Used only to check whether there is a signed-in user whose id can claim the anonymous
        /// uploads.
        /// </summary>
        private readonly UserAuthenticationService _auth = new UserAuthenticationService();
        private readonly ListBox _list = new ListBox { Height = 220, Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        public AccountManagerDialog(SharelistDatabaseService service)
        {
            _service = service;
            Title = "My Sharelists and Keys";
            Width = 480;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var buttons = new WrapPanel();
            buttons.Children.Add(Button("Update selected", (_, _) =>
            {
                // Nothing happens unless an item is selected, and the pattern reads that item's
                // integer id from its Tag.
                if (_list.SelectedItem is ListBoxItem { Tag: int id })
                {
                    Tag = new { Action = "Update", SharelistId = id };
                    DialogResult = true;
                }
            }));
            buttons.Children.Add(Button("Export keys…", (_, _) => ExportKeys()));
            // The list reloads after every import attempt, since ImportKeys reports cancels and
            // errors only through the status line.
            buttons.Children.Add(Button("Import keys…", async (_, _) => { ImportKeys(); await LoadAsync(); }));
            buttons.Children.Add(Button("Claim anonymous uploads", async (_, _) => await ClaimAsync()));
            buttons.Children.Add(Button("Close", (_, _) => DialogResult = true));

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "Your sharelists", Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(_list);
            panel.Children.Add(buttons);
            panel.Children.Add(_status);
            Content = panel;
            Loaded += async (_, _) => await LoadAsync();
        }

        private static Button Button(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += click;
            return button;
        }

        private async Task LoadAsync()
        {
            try
            {
                // Clearing first keeps a reload from duplicating rows; if the fetch throws, the
                // list stays empty and the message is shown.
                _list.Items.Clear();
                foreach (var s in await _service.GetUserSharelistsAsync())
                    _list.Items.Add(new ListBoxItem { Content = $"{s.Title} (v{s.Version}, {s.Downloads} downloads)", Tag = s.Id });
                _status.Text = $"{_list.Items.Count} sharelist(s).";
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        }

        private void ExportKeys()
        {
            var dlg = new SaveFileDialog { Filter = "Key files (*.json)|*.json", FileName = "sharelist_keys.json" };
            if (dlg.ShowDialog(this) != true) return;
            try { _service.ExportSecretKeys(dlg.FileName); _status.Text = "Keys exported."; }
            catch (Exception ex) { _status.Text = ex.Message; }
        }

        private void ImportKeys()
        {
            var dlg = new OpenFileDialog { Filter = "Key files (*.json)|*.json|All files (*.*)|*.*" };
            if (dlg.ShowDialog(this) != true) return;
            try { _service.ImportSecretKeys(dlg.FileName); _status.Text = "Keys imported."; }
            catch (Exception ex) { _status.Text = ex.Message; }
        }

        private async Task ClaimAsync()
        {
            // A claim needs a signed-in user with an id; otherwise only a hint is shown and the
            // service is not called.
            if (!_auth.IsAuthenticated || string.IsNullOrEmpty(_auth.CurrentUserId))
            {
                _status.Text = "Sign in to claim your anonymous uploads for your account.";
                return;
            }
            int claimed = await _service.ClaimAnonymousSharelistsAsync(_auth.CurrentUserId);
            _status.Text = $"Claimed {claimed} sharelist(s).";
            // The list is reloaded so it shows the newly claimed sharelists.
            await LoadAsync();
        }
    }
}
