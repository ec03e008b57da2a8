/*
 * Avalonia dialog for editing a material's name, shader, template, textures and property values.
 * All state lives in a view model built in the constructor and set as the data context. Callers
 * read results through pass-through properties once the dialog closes, and the close result tells
 * Apply from Cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MaterialEditor.Models;
using MaterialEditor.Services;
using System.Collections.Generic;
using MaterialEditor.ViewModels;

namespace MaterialEditor.Views;

public partial class MaterialEditorDialog : Window
{
    /// <summary>
    /// Sole state holder, so every public property below reflects the latest bound edits.
    /// </summary>
    private readonly MaterialEditorDialogViewModel _viewModel;

    public bool  ApplyDefaults      => _viewModel.ApplyDefaults;
    public bool  PreserveTextures   => _viewModel.PreserveTextures;
    public string ResultName         => _viewModel.MaterialName;
    public string ResultShader       => _viewModel.ResultShader;
    public string ResultTemplate     => _viewModel.ResultTemplate;

    public string? TextureBaseName   => _viewModel.TextureBaseName;

    /// <summary>
    /// Built anew by the view model on every read, so callers should read it once.
    /// </summary>
    public Dictionary<string, string> TextureMappings =>
        _viewModel.GetTextureMappings();

    public Dictionary<string, object> PropertyValues =>
        _viewModel.GetPropertyValues();

    public ShaderPreset? SelectedPreset => _viewModel.GetSelectedPreset();

    /// <summary>
    /// Forwards null for every input, plus the default game target, to the main constructor.
    /// </summary>
    public MaterialEditorDialog() : this(null, null, null, null, null) { }

    public MaterialEditorDialog(
        string? name,
        string? shader,
        string? template,
        ShaderDatabaseService? dbService,
        Dictionary<string, object>? existingProperties,
        GameTarget gameTarget = GameTarget.WWE_2K26)
    {
        // Loads the XAML controls before the data context is assigned, so the bindings attach to
        // controls that already exist.
        InitializeComponent();
        _viewModel = new MaterialEditorDialogViewModel(
            name, shader, template, dbService, existingProperties, gameTarget);
        DataContext = _viewModel;
    }

    /// <summary>
    /// Passes true as the dialog result, while Cancel passes false.
    /// </summary>
    private void OnApplyClick(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
}
