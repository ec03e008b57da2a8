/*
 * Edits a single material property in a modal window, with a view model built from the optional
 * starting value serving as the binding context. Apply asks the view model to build the property,
 * stores it in Result and closes with true, or closes with false if building throws. Cancel clears
 * Result and closes with false.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Immutable;
using MaterialEditor.Models;

namespace MaterialEditor.Views
{
    public partial class PropertyEditorDialog : Window
    {
        private readonly PropertyEditorViewModel _viewModel;

        /// <summary>
        /// Passes null, so the view model is built with no existing property to start from.
        /// </summary>
        public PropertyEditorDialog() : this(null)
        {
        }

        public PropertyEditorDialog(MtlPropertyValue? property)
        {
            InitializeComponent();

            _viewModel = new PropertyEditorViewModel(property);
            DataContext = _viewModel;
        }

        private void OnApplyClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Get the result from the view model
                Result = _viewModel.CreateProperty();

                // Close with success result
                Close(true);
            }
            catch (Exception)
            {
                // Result is left unchanged because the exception is thrown before the assignment
                // runs.
                Close(false);
            }
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            Result = null;
            Close(false);
        }

        /// <summary>
        /// Gets the edited property value, or null if cancelled
        /// </summary>
        public MtlPropertyValue? Result { get; private set; }
    }
}
