/*
 * Code-behind for the main window: it creates the view model, makes it the DataContext, and
 * subscribes to its request events so the view model can ask the window for file pickers, folder
 * pickers and modal dialogs without touching UI types itself. Each request handler opens a picker
 * or dialog and turns the outcome into the value the view model awaits, with cancel usually mapped
 * to null or a tuple whose flag is false. Drag-and-drop and the XAML-wired pointer, focus and
 * click handlers pass dropped files and selections into the same view model. Handlers that read
 * DataContext as MainWindowViewModel do nothing, or use fallback values, when it is something
 * else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using MaterialEditor.Models;
using MaterialEditor.Services;
using MaterialEditor.ViewModels;

namespace MaterialEditor.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        InitializeTemplates();

        // The view model is created here and never replaced, so every handler below that casts
        // DataContext normally finds this instance.
        var viewModel = new MainWindowViewModel();
        DataContext = viewModel;

        // These events have delegates that return tasks, so each one works as a callback: the view
        // model raises it and awaits the value produced by the window handler.
        viewModel.OpenFileRequested += OnOpenFileRequested;
        viewModel.ImportMdlRequested += OnImportMdlRequested;
        viewModel.ImportMdlModeRequested += OnImportMdlModeRequested;
        viewModel.OpenMtlForScanRequested += OnOpenMtlForScanRequested;
        viewModel.OpenFolderForScanRequested += OnOpenFolderForScanRequested;
        viewModel.SaveFileRequested += OnSaveFileRequested;
        viewModel.SaveJsonFileRequested += OnSaveJsonFileRequested;
        viewModel.ShowMessageRequested += OnShowMessageRequested;
        viewModel.ShowMaterialSettingsRequested += OnShowMaterialSettingsRequested;
        viewModel.ShowAddMaterialDialogRequested += OnShowAddMaterialDialogRequested;
        viewModel.ShowAddPropertyDialogRequested += OnShowAddPropertyDialogRequested;
        viewModel.ShowRepairDialogRequested += OnShowRepairDialogRequested;
        viewModel.ShowSavePresetDialogRequested += OnShowSavePresetDialogRequested;
        viewModel.BrowseTextureRequested += OnBrowseTextureRequested;
        viewModel.BrowseModRootRequested += OnBrowseModRootRequested;
        viewModel.ShowTexturePathDialogRequested += OnShowTexturePathDialogRequested;
        viewModel.BrowseJmtlFileRequested += OnBrowseJmtlFileRequested;
        viewModel.ShowPropertyEditorRequested += OnShowPropertyEditorRequested;

        // Handle drag-and-drop
        AddHandler(DragDrop.DropEvent, OnDrop);
        // DragOver decides whether a drop is accepted, and Drop does the loading, so the extension
        // list in OnDragOver and the cases in OnDrop need to stay in step.
        AddHandler(DragDrop.DragOverEvent, OnDragOver);

        // Handle window closing
        Closing += OnWindowClosing;
    }

    private async Task<IStorageFile?> OnBrowseTextureRequested()
    {
        // Window is itself a TopLevel, so its own StorageProvider is used directly here instead of
        // going through TopLevel.GetTopLevel.
        var topLevel = StorageProvider;
        var result = await topLevel.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Texture File",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("DDS Textures") { Patterns = new[] { "*.dds" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*" } }
            }
        });
        // The picker returns an empty list when the user cancels, and that becomes null for the
        // caller.
        return result.Count > 0 ? result[0] : null;
    }

    private async Task<IStorageFile?> OnBrowseJmtlFileRequested(string? suggestedStartDir)
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Select JMTL file to link",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("JMTL materials") { Patterns = new[] { "*.jmtl" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*" } }
            }
        };

        // A start location is suggested only when the directory really exists, so a stale or empty
        // suggestion leaves the picker at its default location.
        if (!string.IsNullOrEmpty(suggestedStartDir) && Directory.Exists(suggestedStartDir))
        {
            try
            {
                // If resolving the folder throws, or returns null, the exception is swallowed and
                // the picker still opens, just without a suggested start.
                var startFolder = await StorageProvider.TryGetFolderFromPathAsync(suggestedStartDir);
                if (startFolder != null) options.SuggestedStartLocation = startFolder;
            }
            catch { }
        }

        var result = await StorageProvider.OpenFilePickerAsync(options);
        return result.Count > 0 ? result[0] : null;
    }

    private async Task<IStorageFolder?> OnBrowseModRootRequested()
    {
        var topLevel = StorageProvider;
        var result = await topLevel.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Mod Root Folder",
            AllowMultiple = false
        });
        return result.Count > 0 ? result[0] : null;
    }

    private async Task<(string textureName, ulong hash, string gamePath)?> OnShowTexturePathDialogRequested(
        string fullPath, string rootFolder, string gamePath, ulong hash)
    {
        var dialog = new TexturePathDialog();
        dialog.Initialize(fullPath, rootFolder, gamePath, hash);
        var result = await dialog.ShowDialog<bool?>(this);
        // Both an OK result and a non-null texture name are needed, so closing the dialog any
        // other way returns null.
        if (result == true && dialog.ResultTextureName != null)
        {
            // When the dialog produced no game path, the one passed in is returned unchanged.
            return (dialog.ResultTextureName, dialog.ResultHash, dialog.ResultGamePath ?? gamePath);
        }
        return null;
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Check if the drag contains files
        if (e.DataTransfer.Contains(DataFormat.File))
        {
            var files = e.DataTransfer.TryGetFiles();
            if (files != null)
            {
                // Extensions are lowercased before comparison, so "Model.MDL" is accepted as well
                // as "model.mdl".
                var validExtensions = new[] { ".mtls", ".mtl", ".mcd", ".mdl", ".jmtl" };
                // One recognised file in a multi-file drag is enough to show the copy cursor, even
                // if the other files would be ignored.
                var hasValidFile = files.Any(f =>
                {
                    var ext = Path.GetExtension(f.Name)?.ToLowerInvariant();
                    return validExtensions.Contains(ext);
                });

                if (hasValidFile)
                {
                    e.DragEffects = DragDropEffects.Copy;
                    return;
                }
            }
        }
        // Reached for non-file drags, for a null file list, or when no file matched, and it
        // refuses the drop.
        e.DragEffects = DragDropEffects.None;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (!e.DataTransfer.Contains(DataFormat.File))
            return;

        // The data is checked again here because a drop can arrive without a DragOver that
        // accepted it.
        var files = e.DataTransfer.TryGetFiles()?.ToList();
        if (files == null || files.Count == 0)
            return;

        var viewModel = DataContext as MainWindowViewModel;
        if (viewModel == null) return;

        // Only the first file with a known extension is handled, because both branches break.
        // Dropping "a.txt", "b.mdl" and "c.mtl" imports meshes from b.mdl and never opens c.mtl.
        foreach (var file in files)
        {
            // IStorageItem has Path property which returns the local file path
            var filePath = file.Path.LocalPath;
            var extension = Path.GetExtension(filePath)?.ToLowerInvariant();

            // Material files go to the normal load path, while .mcd and .mdl files go to mesh
            // import, the same operation the Import MDL picker feeds.
            if (extension is ".mtls" or ".mtl" or ".jmtl")
            {
                await viewModel.LoadFileFromPathAsync(filePath);
                break;
            }
            else if (extension is ".mcd" or ".mdl")
            {
                await viewModel.ImportMeshesFromMdlPathAsync(filePath);
                break;
            }
        }
    }

    private void MaterialItem_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Clicking a material row's Border selects the material bound to that row.
        if (sender is Border border && border.DataContext is MaterialViewModel material)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.SelectedMaterial = material;
            }
        }
    }

    private void PropertyTextBox_GotFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e)
    {
        // Focusing a property's text box makes it the selected property, so commands acting on
        // SelectedProperty target the row being edited.
        if (sender is TextBox textBox && textBox.DataContext is PropertyViewModel property)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.SelectedProperty = property;
            }
        }
    }

    private void PropertyValue_LostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The property comes from the text box's Tag, not its DataContext, and nothing happens
        // while no material is selected.
        if (sender is TextBox textBox && textBox.Tag is PropertyViewModel propVm &&
            DataContext is MainWindowViewModel viewModel &&
            viewModel.SelectedMaterial != null)
        {
            // Only plain string texture properties trigger a sync; "@ref" properties are
            // themselves the derived side and are skipped.
            if (propVm.Type == MtlPropertyType.String && !propVm.Name.EndsWith("@ref") && IsTextureProperty(propVm.Name))
            {
                // After the material's "@ref" value is recomputed from the edited texture, the
                // matching view model has to be refreshed, or the grid keeps showing the old
                // value. For example, editing "colorMap" refreshes "colorMap@ref".
                viewModel.SyncSingleTextureRef(viewModel.SelectedMaterial.Material, propVm.Name);
                var refProp = viewModel.SelectedMaterial.PropertyViewModels
                    .FirstOrDefault(p => p.Name == propVm.Name + "@ref");
                refProp?.RefreshValue();
            }
        }
    }

    private async void BrowseTexture_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is PropertyViewModel propVm &&
            DataContext is MainWindowViewModel viewModel &&
            viewModel.SelectedMaterial != null)
        {
            // A Hash-typed "@ref" property is browsed as a reference hash; every other property
            // takes the texture-browse path.
            if (propVm.Name.EndsWith("@ref") && propVm.Type == MtlPropertyType.Hash)
            {
                var hashChanged = await viewModel.BrowseAndSetRefHashAsync(viewModel.SelectedMaterial.Material, propVm.Name);
                if (hashChanged)
                {
                    // The view is refreshed only when the browse reports a change, so a cancelled
                    // picker leaves the displayed value alone.
                    propVm.RefreshValue();
                }
            }
            else
            {
                var changed = await viewModel.BrowseAndSetTextureAsync(viewModel.SelectedMaterial.Material, propVm.Name);
                if (changed)
                {
                    // Setting a texture can also change its "@ref" companion, so both view models
                    // are refreshed.
                    propVm.RefreshValue();
                    var refProp = viewModel.SelectedMaterial.PropertyViewModels
                        .FirstOrDefault(p => p.Name == propVm.Name + "@ref");
                    refProp?.RefreshValue();
                }
            }
        }
    }
    
    /// <summary>
    /// Decides whether a property name holds a texture, first by an exact case-insensitive match
    /// against known names, then by a case-sensitive suffix check.
    /// </summary>
    internal static bool IsTextureProperty(string name)
    {
        // The exact list matters for names the suffix rule misses, such as "sampIllumMap1", which
        // ends in a digit, and for other casings like "COLORMAP".
        var texturePatterns = new[] {
            "colorMap", "g_nrmMap", "g_mPixMsk", "g_comboMap", "g_mHairDyeMap", "flowMap",
            "lightmap", "maskMap", "sampIllumMap1", "sampIllumMap2", "sampMaskUV0Map", "g_specMap", "g_glossMap"
        };
        foreach (var pattern in texturePatterns)
        {
            if (name.Equals(pattern, StringComparison.OrdinalIgnoreCase)) return true;
        }
        // Suffixes are compared case-sensitively, so "detailMap" and "lightmap" match but
        // "DETAILMAP" does not. Names ending in "@ref" never match, which is what keeps reference
        // properties out of texture handling.
        var suffixes = new[] { "Map", "Tex", "Texture", "map", "tex", "texture" };
        foreach (var suffix in suffixes)
        {
            if (name.EndsWith(suffix)) return true;
        }
        return false;
    }

    private async Task<(bool, string, MtlPropertyType)?> OnShowAddPropertyDialogRequested(string shader, string template)
    {
        // If DataContext is not the main view model, the dialog is given a null database service.
        ShaderDatabaseService? dbService = null;
        if (DataContext is MainWindowViewModel vm)
        {
            dbService = vm.DbService;
        }

        var dialog = new AddPropertyDialog(dbService, shader, template);
        var result = await dialog.ShowDialog<bool?>(this);
        if (result == true)
        {
            // The flag in the tuple is always true when a value is returned; cancel is shown by
            // returning null instead.
            return (true, dialog.ResultName, dialog.ResultType);
        }
        return null;
    }

    private async Task<MtlPropertyValue?> OnShowPropertyEditorRequested(MtlPropertyValue property)
    {
        var dialog = new PropertyEditorDialog(property);
        // The edited value is returned only on OK; any other close gives null, and the caller's
        // property stays as it was.
        return await dialog.ShowDialog<bool?>(this) == true ? dialog.Result : null;
    }

    private async Task OnShowMaterialSettingsRequested(MaterialViewModel material)
    {
        // Snapshots the material's current values by property name so the dialog can show them; if
        // two properties share a name, the later one wins.
        var existingValues = new Dictionary<string, object>();
        foreach (var propVm in material.PropertyViewModels)
        {
            existingValues[propVm.Name] = propVm.Property.Value;
        }

        // The game target falls back to WWE_2K26 when DataContext is not the main view model.
        var dbService = (DataContext as MainWindowViewModel)?.SelectedGameTarget ?? MaterialEditor.Models.GameTarget.WWE_2K26;
        var dialog = new MaterialEditorDialog(material.Name, material.Shader, material.TemplateType, material.DbService, existingValues, dbService);
        var result = await dialog.ShowDialog<bool?>(this);
        if (result == true)
        {
            // The name is set before the shader, template and preset settings are applied, and the
            // document is then marked as having unsaved changes.
            material.Name = dialog.ResultName;
            material.ApplySettings(dialog.ResultShader, dialog.ResultTemplate, dialog.ApplyDefaults, dialog.PreserveTextures, dialog.TextureMappings, dialog.SelectedPreset);
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.HasUnsavedChanges = true;
            }
        }
    }

    private async Task<(bool, string name, string shader, string template, Dictionary<string, string>? textures, MaterialEditor.Models.ShaderPreset? preset)> OnShowAddMaterialDialogRequested()
    {
        ShaderDatabaseService? dbService = null;
        var target = MaterialEditor.Models.GameTarget.WWE_2K26;
        if (DataContext is MainWindowViewModel vm)
        {
            dbService = vm.DbService;
            target = vm.SelectedGameTarget;
        }

        // This relies on the declared order of the GameTarget enum: targets up to and including
        // WWE_2K25 default to "yCS_gear", later ones to "yCh_gear".
        var defaultShader = target <= MaterialEditor.Models.GameTarget.WWE_2K25 ? "yCS_gear" : "yCh_gear";
        var dialog = new MaterialEditorDialog("NewMaterial", defaultShader, "Normal", dbService, null, target);
        var result = await dialog.ShowDialog<bool?>(this);
        
        if (result == true)
        {
            return (true, dialog.ResultName, dialog.ResultShader, dialog.ResultTemplate, dialog.TextureMappings, dialog.SelectedPreset);
        }
        // Cancel is signalled by the false flag with empty strings and null textures and preset,
        // so callers have to check the flag before using the other fields.
        return (false, "", "", "", null, null);
    }

    private async Task<(bool Save, MaterialEditor.Models.ShaderPreset? Preset, bool UseDefaults)> OnShowRepairDialogRequested(MaterialViewModel material)
    {
        ShaderDatabaseService? dbService = null;
        if (DataContext is MainWindowViewModel vm)
        {
            dbService = vm.DbService;
        }

        var dialog = new RepairDialog(material, dbService);
        var result = await dialog.ShowDialog<bool?>(this);
        
        if (result == true)
        {
            return (true, dialog.SelectedPreset, dialog.UseDefaults);
        }
        // On cancel, neither a save, a preset nor defaults are requested.
        return (false, null, false);
    }

    private async Task<string?> OnShowSavePresetDialogRequested(MaterialEditor.Models.MtlMaterial? material, string suggestedName)
    {
        var dialog = new SavePresetDialog();
        dialog.Initialize(material, suggestedName);
        var result = await dialog.ShowDialog<bool?>(this);
        // Returns the chosen preset name on OK, otherwise null.
        return result == true ? dialog.ResultName : null;
    }

    private async Task<IStorageFile?> OnOpenFileRequested()
    {
        // Returns null if the window is not attached to a top level, so the caller gets the same
        // result as a cancelled picker.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return null;

        // Patterns are listed in both lower and upper case so that upper-case extensions still
        // show in the filter on file systems that match case-sensitively.
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open MTL File",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("MTL Files") { Patterns = new[] { "*.mtl", "*.MTL", "*.mtls", "*.MTLS", "*.jmtl", "*.JMTL" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
        });
        return files.Count > 0 ? files[0] : null;
    }

    private async Task<IStorageFile?> OnImportMdlRequested()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return null;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import meshes from MDL/MCD",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("MDL/MCD") { Patterns = new[] { "*.mdl", "*.MDL", "*.mcd", "*.MCD" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
        });
        return files.Count > 0 ? files[0] : null;
    }

    private async Task<MdlImportMode> OnImportMdlModeRequested(string currentFilePath, int currentSlotCount, string mdlFileName, int mdlSlotCount, int newSlotCount)
    {
        var dialog = new MdlImportDialog();
        dialog.Initialize(currentFilePath, currentSlotCount, mdlFileName, mdlSlotCount, newSlotCount);
        // The import mode is whatever value the dialog closes with, and it is passed straight
        // through to the caller.
        return await dialog.ShowDialog<MdlImportMode>(this);
    }

    private async Task<IStorageFile?> OnOpenMtlForScanRequested()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return null;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select MTL File to Scan into Database",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("MTL Files") { Patterns = new[] { "*.mtl", "*.MTL", "*.mtls", "*.MTLS", "*.jmtl", "*.JMTL" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
        });
        return files.Count > 0 ? files[0] : null;
    }

    private async Task<string?> OnOpenFolderForScanRequested()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return null;

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Folder to Scan for MTL Files",
            AllowMultiple = false
        });
        // Unlike the other pickers, this one returns a local file-system path string rather than a
        // storage item.
        return folders.Count > 0 ? folders[0].Path.LocalPath : null;
    }
}
