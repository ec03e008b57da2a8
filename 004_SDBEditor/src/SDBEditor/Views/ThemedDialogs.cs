/*
 * Both dialogs hand all layout to ThemedDialogLayout.Build. It gives the window a dark style, adds
 * the wrapped message, and adds one right-aligned button for each (Text, Result) pair in order.
 * Each click sets DialogResult to that pair's result, which closes a window shown with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SDBEditor.Views
{
    /// <summary>A message in the editor's dark style with one OK button.</summary>
    public class ThemedMessageDialog : Window
    {
        public ThemedMessageDialog(string title, string message)
        {
            ThemedDialogLayout.Build(this, title, message, ("OK", true));
        }
    }

    /// <summary>A yes/no question: the first button gives DialogResult true, the second false, closing the window null.</summary>
    public class ThemedConfirmDialog : Window
    {
        public ThemedConfirmDialog(string title, string message, string yesText, string noText)
        {
            ThemedDialogLayout.Build(this, title, message, (yesText, true), (noText, false));
        }
    }

    internal static class ThemedDialogLayout
    {
        public static void Build(Window window, string title, string message, params (string Text, bool Result)[] buttons)
        {
            window.Title = title;
            window.Width = 420;
            window.SizeToContent = SizeToContent.Height;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ResizeMode = ResizeMode.NoResize;
            // A near-black background of RGB 30, 30, 30 with white text.
            window.Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            window.Foreground = Brushes.White;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
            // Right-aligned, and the 8-pixel left margin on each button spaces the buttons apart.
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var (text, result) in buttons)
            {
                var button = new Button { Content = text, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
                // Each lambda captures its own iteration's result, so each button returns its own
                // value.
                button.Click += (_, _) => window.DialogResult = result;
                row.Children.Add(button);
            }
            panel.Children.Add(row);
            window.Content = panel;
        }
    }
}
