using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using MaterialEditor.Models;

namespace MaterialEditor.Views
{
    public partial class SavePresetDialog : Window
    {
        /// <summary>The name the user chose on save (null if cancelled).</summary>
        public string? ResultName { get; private set; }

        public SavePresetDialog()
        {
            InitializeComponent();
        }

        /// <summary>Initialize the dialog with material info for display.</summary>
        public void Initialize(MtlMaterial material, string? suggestedName = null)
        {
            // Only a null suggestion gets the "Custom {Name}" default; an empty string is kept as
            // the starting name.
            var vm = new SavePresetDialogViewModel
            {
                PresetName = suggestedName ?? $"Custom {material.Name}",
                MaterialName = material.Name,
                ShaderDisplay = $"{material.Shader}::{material.TemplateType}",
                PropertyCount = $"{material.Properties.Count} properties"
            };
            DataContext = vm;

            // Focus the text box and select all text
            PresetNameBox.AttachedToVisualTree += (_, _) =>
            {
                PresetNameBox.Focus();
                PresetNameBox.SelectAll();
            };
        }

        private void OnSaveClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is SavePresetDialogViewModel vm && vm.CanSave)
            {
                // The stored name is trimmed, and Close(true) hands true back to the awaited
                // ShowDialog.
                ResultName = vm.PresetName.Trim();
                Close(true);
            }
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            // Null tells the caller nothing was chosen, along with the false dialog result.
            ResultName = null;
            Close(false);
        }
    }
}
