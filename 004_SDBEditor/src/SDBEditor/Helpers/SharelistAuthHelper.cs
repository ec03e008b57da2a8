/*
 * Builds the sharelist upload's modal dialogs in code: each public method passes its controls to
 * Prompt, which stacks them above one default button in a window centred on its owner. Once
 * ShowDialog returns, the method reads the controls back. Only that button sets DialogResult to
 * true; closing the window any other way makes ShowDialog return false, which the callers turn
 * into null.
 */
using System.Windows;
using System.Windows.Controls;
using SDBEditor.Services;
using SDBEditor.Views;

namespace SDBEditor.Helpers
{
    /// <summary>The small dialogs of the sharelist upload: its details, its result and the secret key prompt.</summary>
    public static class SharelistAuthHelper
    {
        /// <summary>Asks for the title and description; uploads are anonymous unless a signed-in user unticks it. Null when cancelled.</summary>
        public static (string title, string description, bool forceAnonymous)? ShowUploadDialog(Window owner, UserAuthenticationService? authService)
        {
            var titleBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            var descriptionBox = new TextBox { Height = 80, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            bool signedIn = authService?.IsAuthenticated == true;
            // A signed-out user gets the box ticked and greyed out, so the upload is always
            // anonymous; a signed-in user starts with it unticked and may tick it.
            var anonymous = new CheckBox { Content = "Upload anonymously (with a secret key)", IsChecked = !signedIn, IsEnabled = signedIn };
            var dialog = Prompt(owner, "Upload Sharelist", "Upload",
                new TextBlock { Text = "Title" }, titleBox, new TextBlock { Text = "Description" }, descriptionBox, anonymous);
            // A blank or whitespace-only title is treated like cancelling, so a caller never
            // receives an empty title.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(titleBox.Text)) return null;
            return (titleBox.Text.Trim(), descriptionBox.Text, anonymous.IsChecked == true);
        }

        public static void ShowUploadResult(Window owner, int id, string? secretKey, bool isAuthenticated)
        {
            // An id of zero or less means nothing was stored. The secret key is shown only when
            // the user is not signed in and a key came back: id 42 with a key while signed out
            // shows both.
            string message = id <= 0
                ? "The upload was not stored."
                : isAuthenticated || string.IsNullOrEmpty(secretKey)
                    ? $"Uploaded as sharelist {id}."
                    : $"Uploaded as sharelist {id}.\n\nYour secret key (needed to update or delete it; it is also kept on this computer):\n{secretKey}";
            new ThemedMessageDialog("Upload Complete", message) { Owner = owner }.ShowDialog();
        }

        /// <summary>Asks for a secret key; null when cancelled.</summary>
        public static string? ShowSecretKeyDialog(Window owner, string title, string prompt)
        {
            var keyBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            var dialog = Prompt(owner, title, "OK", new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap }, keyBox);
            // Surrounding spaces are trimmed; an empty entry returns an empty string rather than
            // null.
            return dialog.ShowDialog() == true ? keyBox.Text.Trim() : null;
        }

        private static Window Prompt(Window owner, string title, string okText, params UIElement[] fields)
        {
            var window = new Window
            {
                Title = title, Owner = owner, Width = 420, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            };
            var panel = new StackPanel { Margin = new Thickness(16) };
            foreach (var field in fields) panel.Children.Add(field);
            var ok = new Button { Content = okText, IsDefault = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            ok.Click += (_, _) => window.DialogResult = true;
            panel.Children.Add(ok);
            window.Content = panel;
            return window;
        }
    }
}
