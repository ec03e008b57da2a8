/*
 * Avalonia dialog that builds a RepairDialogViewModel from an optional material and shader
 * database service, exposes its selected preset and defaults flag, and closes with true for repair
 * or false for cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MaterialEditor.Models;
using MaterialEditor.Services;
using MaterialEditor.ViewModels;

namespace MaterialEditor.Views;

public partial class RepairDialog : Window
{
    private readonly RepairDialogViewModel _viewModel;
    public ShaderPreset? SelectedPreset => _viewModel.SelectedPreset;
    public bool UseDefaults => _viewModel.UseDefaults;

    /// <summary>
    /// Passes nulls through, so the view model must accept missing inputs.
    /// </summary>
    public RepairDialog()
        : this(null, null)
    {
    }

    public RepairDialog(MaterialViewModel? material, ShaderDatabaseService? dbService)
    {
        InitializeComponent();

        _viewModel = new RepairDialogViewModel(material, dbService);
        DataContext = _viewModel;
    }

    private void OnRepairClick(object? sender, RoutedEventArgs e)
    {
        // The true argument becomes the dialog result that ShowDialog returns to the caller.
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
