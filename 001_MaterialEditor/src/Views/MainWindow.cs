using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using MaterialEditor.Converters;
using MaterialEditor.ViewModels;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace MaterialEditor.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates the converter that turns a property type into text.
        /// </summary>
        private static object CreatePropertyTypeToStringConverter()
        {
            return new PropertyTypeToStringConverter();
        }

        /// <summary>
        /// Creates the converter that turns a game target into text.
        /// </summary>
        private static object CreateGameTargetToStringConverter()
        {
            return new GameTargetToStringConverter();
        }

        /// <summary>
        /// Creates the converter that tells whether a property is a texture.
        /// </summary>
        private static object CreateIsTexturePropertyConverter()
        {
            return new IsTexturePropertyConverter();
        }

        /// <summary>
        /// Creates the converter that turns a flag into a grid length.
        /// </summary>
        private static object CreateBoolToGridLengthConverter()
        {
            return new BoolToGridLengthConverter();
        }

        /// <summary>
        /// Creates the converter that inverts a flag.
        /// </summary>
        private static object CreateInverseBoolConverter()
        {
            return new InverseBoolConverter();
        }

        /// <summary>
        /// Creates the text shown for a game target item.
        /// </summary>
        private TextBlock CreateGameTargetText()
        {
            var textBlock = new TextBlock();
            // The binding has no path, so it converts the item itself, which is the game target in
            // the data context.
            textBlock.Bind(TextBlock.TextProperty, new Binding
            {
                Converter = (IValueConverter?)this.FindResource("GameTargetConverter")
            });
            return textBlock;
        }

        /// <summary>
        /// Gives the material list, the property list and the game-target selector their row
        /// templates (BuildMaterialSlotRow, PropertyListTemplates, CreateGameTargetText).
        /// </summary>
        private void InitializeTemplates()
        {
            MaterialList.ItemsPanel = new FuncTemplate<Panel?>(CreateItemsPanel);
            MaterialList.ItemTemplate = new FuncDataTemplate<MaterialViewModel>((_, _) =>
            {
                var border = new Border { Child = BuildMaterialSlotRow(), Background = Avalonia.Media.Brushes.Transparent };
                border.PointerPressed += MaterialItem_PointerPressed;
                return border;
            });
            PropertyList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)PropertyListTemplates.BuildItemsPanel());
            PropertyList.ItemTemplate = new FuncDataTemplate<PropertyViewModel>((_, _) => PropertyListTemplates.BuildPropertyRow(this));
            GameTargetBox.ItemTemplate = new FuncDataTemplate<MaterialEditor.Models.GameTarget>((_, _) => CreateGameTargetText());
        }

        /// <summary>
        /// Creates the panel that hosts the items of a list.
        /// </summary>
        private static Panel CreateItemsPanel()
        {
            // A virtualizing panel creates controls only for the items in view, which keeps long
            // lists cheap to show.
            return new VirtualizingStackPanel();
        }

        /// <summary>
        /// Handles the MainWindow.Closing event.
        /// </summary>
        private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
        {
            // Check if there are unsaved changes
            if (DataContext is MainWindowViewModel viewModel && viewModel.HasUnsavedChanges)
            {
                // Cancel the closing event temporarily
                e.Cancel = true;

                // Show confirmation dialog
                var result = await MessageBoxManager
                    .GetMessageBoxStandard(
                        "Unsaved Changes",
                        "You have unsaved changes. Do you want to save before closing?",
                        ButtonEnum.YesNoCancel,
                        MsBox.Avalonia.Enums.Icon.Warning,
                        windowStartupLocation: WindowStartupLocation.CenterScreen)
                    .ShowAsync();

                // The handler cancels first because it is async: the window decides whether to
                // close when the handler reaches its first await, so the cancel must be set before
                // the dialog is shown. Closing is then requested again by calling Close.
                switch (result)
                {
                    // The save command leaves HasUnsavedChanges set when it does not succeed, so
                    // the window stays open and the edits are kept.
                    case ButtonResult.Yes:
                        // Save the file and then close
                        await viewModel.SaveFileCommand.ExecuteAsync(null);

                        // Only close if save was successful
                        if (!viewModel.HasUnsavedChanges)
                        {
                            // Unhooking before Close keeps the handler from running again on this
                            // second close and asking the same question a second time.
                            Closing -= OnWindowClosing;
                            Close();
                        }
                        break;
                    case ButtonResult.No:
                        // Close without saving
                        Closing -= OnWindowClosing;
                        Close();
                        break;
                }
            }
        }
    }
}
