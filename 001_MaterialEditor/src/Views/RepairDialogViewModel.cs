/*
 * Builds the state for a dialog that previews repairing a material: it lists repair sources and,
 * for the chosen one, the property names the material lacks. The constructor copies display fields
 * from the material, fills the sources, then selects the first one. That selection runs the
 * generated change hook, which recomputes the missing list. CanRepair and NoMissingProperties are
 * computed on demand, so each recompute raises their change notifications by hand.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialEditor.Models;
using MaterialEditor.Services;
using MaterialEditor.ViewModels;

namespace MaterialEditor.Views;

/// <summary>
/// View model for the repair preview dialog.
/// Orchestrates repair functionality without containing UI logic.
/// </summary>
public partial class RepairDialogViewModel : ObservableObject
{
    private readonly MaterialViewModel _material;
    private readonly ShaderDatabaseService _dbService;
    /// <summary>
    /// Holds the presets shown in RepairSources after the defaults entry. SelectedPreset looks them
    /// up by name, so among duplicate names the first one wins.
    /// </summary>
    private readonly List<ShaderPreset> _presets = new();

    [ObservableProperty]
    private string _materialName = "";

    [ObservableProperty]
    private string _shaderType = "";

    [ObservableProperty]
    private int _currentPropertyCount;

    [ObservableProperty]
    private string? _selectedSource;

    [ObservableProperty]
    private int _missingCount;

    public ObservableCollection<string> RepairSources { get; } = new();
    public ObservableCollection<string> MissingProperties { get; } = new();

    public bool CanRepair => MissingCount > 0;
    public bool NoMissingProperties => MissingCount == 0 && SelectedSource != null;
    /// <summary>
    /// This string must match the entry added in LoadRepairSources exactly, or choosing defaults
    /// would fall through to the preset lookup.
    /// </summary>
    public bool UseDefaults => SelectedSource == "(Use Profile Defaults)";

    public ShaderPreset? SelectedPreset
    {
        get
        {
            if (string.IsNullOrEmpty(SelectedSource) || UseDefaults) return null;
            return _presets.FirstOrDefault(p => p.Name == SelectedSource);
        }
    }

    public RepairDialogViewModel(MaterialViewModel material, ShaderDatabaseService dbService)
    {
        _material = material;
        _dbService = dbService;

        // With a null material the display fields keep their empty or zero values, and
        // LoadRepairSources adds no sources.
        if (material != null)
        {
            MaterialName = material.Name;
            ShaderType = $"{material.Shader}::{material.TemplateType}";
            CurrentPropertyCount = material.PropertyViewModels.Count;
        }

        LoadRepairSources();
        
        // Assigning SelectedSource triggers OnSelectedSourceChanged, which fills MissingProperties
        // for the first source.
        if (RepairSources.Count > 0)
        {
            SelectedSource = RepairSources[0];
        }
    }

    private void LoadRepairSources()
    {
        RepairSources.Clear();
        _presets.Clear();

        if (_material == null || _dbService == null) return;

        RepairSources.Add("(Use Profile Defaults)");

        var presets = _dbService.Database.GetPresetsForShader(_material.Shader, _material.TemplateType, null);
        foreach (var preset in presets)
        {
            _presets.Add(preset);
            RepairSources.Add(preset.Name);
        }
    }

    partial void OnSelectedSourceChanged(string? value)
    {
        UpdateMissingProperties();
    }

    private void UpdateMissingProperties()
    {
        MissingProperties.Clear();
        
        if (_material == null || string.IsNullOrEmpty(SelectedSource))
        {
            MissingCount = 0;
            OnPropertyChanged(nameof(CanRepair));
            OnPropertyChanged(nameof(NoMissingProperties));
            return;
        }

        List<string> missing;
        if (UseDefaults)
        {
            missing = _material.GetMissingPropertiesFromDefaults();
        }
        else
        {
            // This is null when the selected name has no matching preset; the missing count is
            // then reported as zero.
            var preset = SelectedPreset;
            if (preset == null)
            {
                MissingCount = 0;
                OnPropertyChanged(nameof(CanRepair));
                OnPropertyChanged(nameof(NoMissingProperties));
                return;
            }
            missing = _material.GetMissingProperties(preset);
        }

        // Only the displayed copy is sorted. For example, a missing list of b and a is shown as a
        // then b, with MissingCount 2, so CanRepair is true.
        foreach (var prop in missing.OrderBy(p => p))
        {
            MissingProperties.Add(prop);
        }

        MissingCount = missing.Count;
        OnPropertyChanged(nameof(CanRepair));
        OnPropertyChanged(nameof(NoMissingProperties));
    }
}
