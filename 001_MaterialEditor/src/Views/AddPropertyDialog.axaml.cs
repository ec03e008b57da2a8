/*
 * Modal window for picking a new material property's name and type: the view model holds the
 * choice, and the dialog closes with true or false so the caller knows whether to read ResultName
 * and ResultType.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MaterialEditor.Models;
using MaterialEditor.Services;
using MaterialEditor.ViewModels;

namespace MaterialEditor.Views;

public partial class AddPropertyDialog : Window
{
    private readonly AddPropertyDialogViewModel _viewModel;

    public string ResultName => _viewModel.ResultName;
    public MtlPropertyType ResultType => _viewModel.ResultType;

    /// <summary>
    /// Builds a dialog whose view model gets no database service, shader or template.
    /// </summary>
    public AddPropertyDialog()
        : this(null, null, null) { }

    public AddPropertyDialog(ShaderDatabaseService? dbService, string? currentShader, string? currentTemplate)
    {
        // Must run first so that SearchBox and the other named controls exist.
        InitializeComponent();
        _viewModel = new AddPropertyDialogViewModel(dbService, currentShader, currentTemplate);
        DataContext = _viewModel;

        // Focus search box on open
        Opened += (s, e) => SearchBox?.Focus();
    }

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        // The true result is what tells the caller to read ResultName and ResultType.
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
