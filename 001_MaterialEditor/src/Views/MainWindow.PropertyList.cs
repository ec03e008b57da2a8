/*
 * Builds, in code, the controls that show one list of material properties: a virtualizing panel to
 * hold the items, and a grid row for each item. Each row reads its item through bindings relative
 * to its DataContext. The name and value boxes write edits back to the item. Focus, lost-focus and
 * click events go to handlers on the MainWindow passed in. The browse button shows or hides based
 * on the property name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace MaterialEditor.Views
{
    public partial class MainWindow : Window
    {
        private static class PropertyListTemplates
        {
            public static Control BuildItemsPanel()
            {
                // Virtualization means rows are created for visible items and reused, so the row
                // built below must get all of its state from bindings and not from fields.
                return new VirtualizingStackPanel();
            }

            public static Control BuildPropertyRow(MainWindow root)
            {
                var grid = new Grid();
                // Columns are 50 px for type, 180 px for name, the remaining width for value, and
                // a last column sized to the browse button, so the value box widens when the
                // button is hidden.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(50, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(180, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                };
                grid.Margin = new Thickness(4, 2, 4, 2);

                var typeText = new TextBlock();
                grid.Children.Add(typeText);
                Grid.SetColumn(typeText, 0);
                typeText.Bind(TextBlock.TextProperty, new Binding("TypeDisplay"));
                typeText.Foreground = Brush.Parse("#FF808080");
                typeText.FontSize = 11;
                typeText.VerticalAlignment = VerticalAlignment.Center;
                typeText.Padding = new Thickness(4, 0, 4, 0);

                var nameBox = new TextBox();
                grid.Children.Add(nameBox);
                Grid.SetColumn(nameBox, 1);
                // TwoWay binding pushes typed names back into the item's Name property.
                nameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
                nameBox.Background = Brush.Parse("#FF2D2D2D");
                nameBox.Foreground = Brush.Parse("#FFE0E0E0");
                nameBox.BorderThickness = new Thickness(0, 0, 0, 0);
                nameBox.Padding = new Thickness(4, 2, 4, 2);
                nameBox.Margin = new Thickness(4, 0, 4, 0);
                // Both text boxes share one focus handler on the window.
                nameBox.GotFocus += root.PropertyTextBox_GotFocus;

                var valueBox = new TextBox();
                grid.Children.Add(valueBox);
                Grid.SetColumn(valueBox, 2);
                valueBox.Bind(TextBox.TextProperty, new Binding("ValueString") { Mode = BindingMode.TwoWay });
                valueBox.Background = Brush.Parse("#FF2D2D2D");
                valueBox.Foreground = Brush.Parse("#FFE0E0E0");
                valueBox.BorderThickness = new Thickness(0, 0, 0, 0);
                valueBox.Padding = new Thickness(4, 2, 4, 2);
                valueBox.GotFocus += root.PropertyTextBox_GotFocus;
                // Only the value box reports losing focus.
                valueBox.LostFocus += root.PropertyValue_LostFocus;
                // A Binding with no path binds to the DataContext itself, so Tag holds the row's
                // item for the handlers.
                valueBox.Bind(Control.TagProperty, new Binding());

                var browseButton = new Button();
                grid.Children.Add(browseButton);
                Grid.SetColumn(browseButton, 3);
                browseButton.Content = "📁";
                browseButton.Padding = new Thickness(4, 2, 4, 2);
                browseButton.Margin = new Thickness(2, 0, 2, 0);
                browseButton.FontSize = 10;
                ToolTip.SetTip(browseButton, "Browse for texture file");
                // The converter is looked up once per row build; if no IValueConverter is found,
                // the binding runs without one.
                var visibilityBinding = new Binding("Name")
                {
                    Converter = root.FindResource("IsTexturePropertyConverter") as IValueConverter
                };
                browseButton.Bind(Visual.IsVisibleProperty, visibilityBinding);
                browseButton.Click += root.BrowseTexture_Click;
                browseButton.Bind(Control.TagProperty, new Binding());

                return grid;
            }
        }
    }
}
