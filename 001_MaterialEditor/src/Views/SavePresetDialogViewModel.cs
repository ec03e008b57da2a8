/*
 * Holds the state for a save-preset dialog: the preset name the user types, plus material, shader
 * and property-count text shown as strings, with CanSave derived from the name.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MaterialEditor.Views;

public partial class SavePresetDialogViewModel : ObservableObject
{
    /// <summary>
    /// Changing PresetName also raises a change notice for CanSave, so anything bound to CanSave
    /// updates; whitespace-only names such as "  " keep CanSave false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private string _presetName = "";

    [ObservableProperty]
    private string _materialName = "";

    [ObservableProperty]
    private string _shaderDisplay = "";

    [ObservableProperty]
    private string _propertyCount = "";

    /// <summary>
    /// Indicates whether the dialog should enable the Save button.
    /// </summary>
    public bool CanSave => !string.IsNullOrWhiteSpace(PresetName);
}
