/*
 * Backs a dialog that creates or edits a material by choosing a "shader::template" pair, an
 * optional preset and a texture base name from which texture paths are generated. The constructor
 * seeds the name and base name from any existing properties, fills AvailableShaderTypes from the
 * shader database filtered by game target, then sets SelectedShaderType. That setter's change hook
 * reloads presets and refreshes the template info and texture preview. Picking a preset resolves
 * its display string back to a ShaderPreset held in _currentPreset. GetPropertyValues merges that
 * preset's values with the generated texture mappings, and texture entries win on shared keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MaterialEditor.Services;
using MaterialEditor.Models;

namespace MaterialEditor.Views
{
    /// <summary>
    /// ViewModel for the MaterialEditorDialog.
    /// </summary>
    public partial class MaterialEditorDialogViewModel : ObservableObject
    {
        /// <summary>
        /// May be null; then no schemas, profiles or presets are read, and the shader list falls
        /// back to the hard-coded built-ins.
        /// </summary>
        private readonly ShaderDatabaseService? _dbService;
        /// <summary>
        /// Read twice: once to derive the initial texture base name, and again in
        /// GetTextureMappings to keep existing texture paths when PreserveTextures is set.
        /// </summary>
        private readonly Dictionary<string, object>? _existingProperties;

        /// <summary>
        /// Each [ObservableProperty] field generates a public property with change notification and
        /// a partial On…Changed hook; the hooks used are implemented at the end of the class.
        /// </summary>
        [ObservableProperty]
        private string _materialName = "NewMaterial";

        /// <summary>
        /// Holds "shader::template"; ResultShader and ResultTemplate split it, and every lookup
        /// requires exactly one "::" separator.
        /// </summary>
        [ObservableProperty]
        private string _selectedShaderType;

        [ObservableProperty]
        private string _textureBaseName = "";

        /// <summary>
        /// Holds the display string, which may carry a format tag such as "[25] name", not the
        /// preset itself; OnSelectedPresetChanged maps it back.
        /// </summary>
        [ObservableProperty]
        private string _selectedPreset;

        [ObservableProperty]
        private bool _applyDefaults = true;

        /// <summary>
        /// When true, GetTextureMappings keeps an existing non-empty path for a property instead of
        /// generating base name plus suffix.
        /// </summary>
        [ObservableProperty]
        private bool _preserveTextures = true;

        [ObservableProperty]
        private string _templateInfo = "Select a shader to see available properties.";

        [ObservableProperty]
        private string _texturePreview = "";

        [ObservableProperty]
        private string _presetInfo = "";

        /// <summary>
        /// Available shader types from the database.
        /// </summary>
        public ObservableCollection<string> AvailableShaderTypes { get; } = new();

        /// <summary>
        /// Available presets for the selected shader type.
        /// </summary>
        public ObservableCollection<string> AvailablePresets { get; } = new();

        /// <summary>
        /// Returns the resulting shader name (without template).
        /// </summary>
        public string ResultShader => SelectedShaderType?.Split("::").FirstOrDefault() ?? "";

        /// <summary>
        /// Returns the resulting template name.
        /// </summary>
        public string ResultTemplate => SelectedShaderType?.Split("::").Skip(1).FirstOrDefault() ?? "";

        /// <summary>
        /// Known texture property → suffix mapping.
        /// </summary>
        private static readonly Dictionary<string, string> TextureSuffixes = new()
        {
            // Base color
            ["colorMap"]        = "_color",
            ["color2Map"]       = "_color2",
            ["color3Map"]       = "_color3",
            ["colorMap2"]       = "_color2",
            // Normal
            ["g_nrmMap"]        = "_nrm",
            ["nrMap"]           = "_nrm",
            ["normalMap"]       = "_nrm",
            ["normalMap2"]      = "_nrm2",
            ["nrmComboMap1"]    = "_nrm",
            // Combo (roughness+AO+intensity)
            ["g_comboMap"]      = "_rai",
            ["g_comboMap1"]     = "_rai",
            ["g_comboMap2"]     = "_rai2",
            // Mask
            ["g_mPixMsk"]       = "_msk",
            ["g_texPixMsk"]     = "_msk",
            ["maskMap"]         = "_mask",
            ["sampMaskMap"]     = "_mask2",
            // Feature maps
            ["flowMap"]         = "_flow",
            ["g_hairAlbedo"]    = "_albedo",
            ["muscleMap"]       = "_muscle",
            ["flushMap"]        = "_flush",
            ["translucencyMap"] = "_trans",
            ["wrinkleMap"]      = "_wrinkle",
            ["subSurfaceAOMap"] = "_ssao",
            // Face paint
            ["facepaint"]       = "_facepaint",
            ["g_facepaintNrm"]  = "_facepaint_nrm",
            // Eye
            ["EyeInsideTex"]    = "_eyeinside",
            ["EyeMaskTex"]      = "_eyemask",
            // Emissive / Illum
            ["sampIllumMap1"]   = "_emissive",
            ["sampIllumMap2"]   = "_emissive2",
            ["sampIllumMap"]    = "_illum",
            // PBR
            ["lightmap"]        = "_lightmap",
            ["occlusionMap"]    = "_ao",
            ["roughnessMap"]    = "_rough",
            ["specularMap"]     = "_spec",
            // Detail maps
            ["detailnrmMap"]    = "_detail",
            ["detailzoneMap"]   = "_detailzone",
            ["blendTexture"]    = "_blend",
            // Misc
            ["shellFurMap"]     = "_fur",
            ["shellFurDir"]     = "_furdir"
        };

        /// <summary>
        /// Suffixes to strip when extracting texture base name from material name.
        /// </summary>
        private static readonly string[] BaseNameStripSuffixes = new[]
        {
            "_color", "_col", "_diffuse", "_diff", "_albedo", "_d",
            "_nrm", "_normal", "_nm", "_n", "_rai", "_combo", "_c",
            "_msk", "_mask", "_m", "_spec", "_rough", "_r",
            "_emissive", "_illum", "_lightmap", "_flow", "_muscle",
            "_detail", "_alpha", "_opaque", "_trans"
        };

        /// <summary>
        /// Field order matters: _gameTarget and _compatibleFormats must be set before
        /// LoadAvailableShaderTypes, which filters by them.
        /// </summary>
        public MaterialEditorDialogViewModel(string? name, string? shader, string? template, 
            ShaderDatabaseService? dbService, Dictionary<string, object>? existingProperties,
            GameTarget gameTarget = GameTarget.WWE_2K26)
        {
            _dbService = dbService;
            _existingProperties = existingProperties;
            _gameTarget = gameTarget;
            // The compatible format keys filter which schemas and profiles are listed and which
            // presets are offered.
            _compatibleFormats = GameFormatInfo.GetCompatibleFormatKeys(gameTarget);
            
            // A null or empty name keeps the default "NewMaterial".
            if (!string.IsNullOrEmpty(name))
                MaterialName = name;

            // Auto-derive TextureBaseName from existing color/normal textures
            if (existingProperties != null)
            {
                // Checked in this order and the first non-empty string wins, so a color map takes
                // precedence over a normal map; e.g. colorMap "body_color" gives base name "body".
                string[] colorProps = { "colorMap", "colorMap2", "color2Map", "g_nrmMap", "normalMap", "nrMap", "g_hairAlbedo" };
                foreach (var prop in colorProps)
                {
                    if (existingProperties.TryGetValue(prop, out object? val) && 
                        val is string texPath && !string.IsNullOrEmpty(texPath))
                    {
                        // Setting this fires the preview update, but SelectedShaderType is still
                        // null here, so the preview briefly reads "No texture properties for this
                        // shader" until the selection below refreshes it.
                        TextureBaseName = StripSuffix(texPath);
                        break;
                    }
                }
            }
            
            // Must run before the selection below so the current pair can be checked against the
            // loaded list.
            LoadAvailableShaderTypes();
            
            // Set initial selection
            string? currentShader = !string.IsNullOrEmpty(shader) && !string.IsNullOrEmpty(template) 
                ? $"{shader}::{template}" : null;

            // Both shader and template are needed; if either is missing, the first sorted entry is
            // chosen instead.
            if (currentShader != null)
            {
                // A current pair that the filters dropped, such as another format or a converted
                // template, is still offered, inserted ahead of the sorted entries.
                if (!AvailableShaderTypes.Contains(currentShader))
                    AvailableShaderTypes.Insert(0, currentShader);
                // Triggers OnSelectedShaderTypeChanged, which loads presets and refreshes the info
                // and preview text.
                SelectedShaderType = currentShader;
            }
            else if (AvailableShaderTypes.Count > 0)
            {
                // LoadAvailableShaderTypes always adds built-ins when nothing else is found, so
                // this branch runs whenever no current pair was given.
                SelectedShaderType = AvailableShaderTypes[0];
            }
        }

        /// <summary>
        /// The generated command re-derives the base name from MaterialName.
        /// </summary>
        [RelayCommand]
        private void UseNameAsBase()
        {
            TextureBaseName = StripSuffix(MaterialName);
            // The generated setter only notifies on a changed value, so this call refreshes the
            // preview even when the stripped name equals the current base name.
            UpdateTexturePreview();
        }

        /// <summary>
        /// Removes at most one suffix, case-insensitively, taking the first match in
        /// BaseNameStripSuffixes order; e.g. "Shirt_Diffuse" gives "Shirt", and "arm_nrm" gives
        /// "arm" because "_nrm" is tested before "_n".
        /// </summary>
        private static string StripSuffix(string name)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(name)) return name;
            foreach (var suffix in BaseNameStripSuffixes)
            {
                // Only the end of the string is tested, so "body_color.dds" matches no suffix and
                // is returned whole.
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return name[..^suffix.Length];
            }
            return name;
        }

        /// <summary>
        /// Returns texture property mappings based on base name + suffixes.
        /// </summary>
        public Dictionary<string, string> GetTextureMappings()
        {
            // A blank base name yields no mappings at all, so existing paths are not preserved
            // either in that case.
            var result = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(TextureBaseName))
                return result;

            var baseName = TextureBaseName.Trim();
            // Property names come from the selected shader's profile, or from its schema if there
            // is no profile.
            var textureProps = GetShaderTextureProperties();

            foreach (var prop in textureProps)
            {
                // If preserving, use existing texture path for this property
                if (PreserveTextures && _existingProperties != null
                    && _existingProperties.TryGetValue(prop, out var existing)
                    && existing is string existingStr && !string.IsNullOrEmpty(existingStr))
                {
                    // A preserved path is used verbatim and skips suffix generation for that
                    // property.
                    result[prop] = existingStr;
                    continue;
                }

                // Generate suffix-based texture name
                if (TextureSuffixes.TryGetValue(prop, out var suffix))
                    result[prop] = baseName + suffix;
            }

            return result;
        }

        /// <summary>
        /// Gets list of texture (String) property names for the selected shader.
        /// </summary>
        private List<string> GetShaderTextureProperties()
        {
            // Returns string-typed property names, which this class treats as texture slots; the
            // list is empty without a database or selection.
            var result = new List<string>();
            if (_dbService == null || string.IsNullOrEmpty(SelectedShaderType))
                return result;

            var parts = SelectedShaderType.Split("::");
            // Anything other than one "::" separator yields no properties.
            if (parts.Length != 2) return result;

            var currentFormat = GameFormatInfo.GetDatabaseFormatKey(_gameTarget);
            
            // Try profile first (format-specific), then schema
            var profile = _dbService.Database.GetProfile(parts[0], parts[1], currentFormat);
            // A found profile is final: even if it holds no string defaults, the schema is not
            // consulted.
            if (profile != null)
            {
                // Names ending in "@ref" are excluded, as are all non-string properties.
                foreach (var (name, def) in profile.Defaults)
                    if (def.Type == MtlPropertyType.String && !name.EndsWith("@ref"))
                        result.Add(name);
                return result;
            }
            
            // The schema is only a fallback for pairs that have no profile in the current format.
            var schema = _dbService.Database.GetSchema(parts[0], parts[1], currentFormat);
            if (schema != null)
            {
                foreach (var (name, prop) in schema.Properties)
                    if (prop.Type == MtlPropertyType.String && !name.EndsWith("@ref"))
                        result.Add(name);
                return result;
            }
            
            return result;
        }

        private void LoadAvailableShaderTypes()
        {
            // A HashSet merges the same pair coming from schemas, profiles and fallback templates
            // into one entry.
            AvailableShaderTypes.Clear();
            var shaderTypes = new HashSet<string>();
            
            if (_dbService != null)
            {
                // Add from schemas
                foreach (var schema in _dbService.Database.Schemas.Values)
                {
                    // Schemas and profiles without a GameFormat, or from a format outside the
                    // compatible set, are skipped.
                    if (schema.GameFormat != null && _compatibleFormats.Contains(schema.GameFormat))
                        shaderTypes.Add($"{schema.Shader}::{schema.TemplateType}");
                }
                
                // Add from profiles
                foreach (var profile in _dbService.Database.Profiles.Values)
                {
                    if (profile.GameFormat != null && _compatibleFormats.Contains(profile.GameFormat))
                        shaderTypes.Add($"{profile.Shader}::{profile.TemplateType}");
                }

                // Add from fallback templates (engine built-ins)
                foreach (var fallback in _dbService.Database.FallbackTemplates.Values)
                {
                    // Fallback templates are added without any format check.
                    shaderTypes.Add($"{fallback.Shader}::{fallback.TemplateType}");
                }
            }
            
            // Filter out converted templates; these should not be user-creatable.
            var currentFormat = GameFormatInfo.GetDatabaseFormatKey(_gameTarget);
            // Drops pairs whose template counts as converted for the current format, plus any
            // string that does not split into exactly two parts.
            var filtered = new HashSet<string>();
            foreach (var st in shaderTypes)
            {
                var parts = st.Split("::");
                if (parts.Length == 2 && !MaterialEditor.Models.ShaderMapping.IsConvertedTemplate(parts[1], currentFormat))
                    filtered.Add(st);
            }
            shaderTypes = filtered;

            // If no types found, add common built-in ones
            if (shaderTypes.Count == 0)
            {
                // Only when the database gives nothing: WWE 2K24–2K26 targets get the yCh_ set,
                // every other target gets yCS_, and both get yPBR::t_BRDF.
                if (_gameTarget == GameTarget.WWE_2K26 || _gameTarget == GameTarget.WWE_2K25 || _gameTarget == GameTarget.WWE_2K24)
                {
                    shaderTypes.Add("yCh_gear::Normal");
                    shaderTypes.Add("yCh_trans::Normal");
                    shaderTypes.Add("yCh_hair::NewHair_ColorChanging");
                }
                else
                {
                    shaderTypes.Add("yCS_gear::Normal");
                    shaderTypes.Add("yCS_trans::Normal");
                    shaderTypes.Add("yCS_hair::Final");
                }
                shaderTypes.Add("yPBR::t_BRDF");
            }
            
            // Sorted with the default string comparer so the list order does not depend on
            // hash-set order.
            foreach (var st in shaderTypes.OrderBy(x => x))
                AvailableShaderTypes.Add(st);
        }

        private void LoadAvailablePresets()
        {
            // The "(None - Use Defaults)" entry is always first and acts as the no-preset marker.
            AvailablePresets.Clear();
            AvailablePresets.Add("(None - Use Defaults)");
            // Cleared here because, if SelectedPreset already holds the marker, assigning it again
            // raises no change hook to clear the old preset.
            _currentPreset = null;
            
            if (_dbService != null && !string.IsNullOrEmpty(SelectedShaderType))
            {
                var parts = SelectedShaderType.Split("::");
                if (parts.Length == 2)
                {
                    // Presets from every compatible format are fetched, not only the current one.
                    var presets = _dbService.Database.GetPresetsForShader(parts[0], parts[1], _compatibleFormats);
                    var currentFormat = GameFormatInfo.GetDatabaseFormatKey(_gameTarget);
                    
                    // Group by format: current format first, then other formats
                    var sorted = presets
                        .OrderBy(p => p.GameFormat == currentFormat ? 0 : 1)
                        .ThenByDescending(p => FormatPriority(p.GameFormat))
                        .ThenBy(p => p.Name);
                    
                    // Order: current-format presets first, then higher FormatPriority, then by
                    // name; e.g. for a 2K26 target a "V6_V3" preset lists before a "V5" one.
                    foreach (var preset in sorted)
                    {
                        AvailablePresets.Add(FormatPresetDisplay(preset));
                    }
                }
            }
            
            // Selects the marker, so a shader change always starts with no preset.
            SelectedPreset = AvailablePresets.FirstOrDefault();
        }
        
        /// <summary>
        /// Format a preset name with a tag showing which game format it's from.
        /// </summary>
        private string FormatPresetDisplay(ShaderPreset preset)
        {
            // Presets in the current format, or with no format, show their bare name; others get a
            // tag.
            var currentFormat = GameFormatInfo.GetDatabaseFormatKey(_gameTarget);
            if (preset.GameFormat == null || preset.GameFormat == currentFormat)
                return preset.Name;
            
            // Unknown format keys show the raw key in brackets. The result is also the lookup key
            // in OnSelectedPresetChanged, so it must stay deterministic.
            var tag = preset.GameFormat switch
            {
                "V6_V4_JMTL" => "[26]",
                "V6_V4_INLINE" => "[26]",
                "V6_V4" => "[26]",
                "V6_V3" => "[25]",
                "V6_V1" => "[24]",
                "V5" => "[23]",
                _ => $"[{preset.GameFormat}]"
            };
            return $"{tag} {preset.Name}";
        }
        
        /// <summary>
        /// Sort priority for display names: higher = shown first within same format group.
        /// </summary>
        private static int FormatPriority(string? format) => format switch
        {
            "V6_V4_JMTL" => 6,
            "V6_V4_INLINE" => 5,
            "V6_V4" => 4,
            "V6_V3" => 3,
            "V6_V1" => 1,
            "V5" => 0,
            _ => -1
        };

        /// <summary>
        /// Returns a dictionary of property name -> value for all selected properties.
        /// </summary>
        public Dictionary<string, object> GetPropertyValues()
        {
            // Preset values go in first, so texture mappings overwrite any keys they share.
            var result = new Dictionary<string, object>();
            
            // Add preset properties first (if one is selected)
            if (_currentPreset != null)
            {
                // Stores each property's inner Value rather than the property wrapper.
                foreach (var kvp in _currentPreset.Properties)
                    result[kvp.Key] = kvp.Value.Value;
            }

            // Add texture mappings (override preset if texture base name specified)
            if (!string.IsNullOrWhiteSpace(TextureBaseName))
            {
                // Includes preserved existing paths when PreserveTextures is set.
                var textureMappings = GetTextureMappings();
                foreach (var (key, val) in textureMappings)
                    result[key] = val;
            }
            
            return result;
        }
        
        /// <summary>
        /// Returns the ShaderPreset for the selected preset.
        /// </summary>
        public ShaderPreset? GetSelectedPreset()
        {
            return _currentPreset;
        }

        /// <summary>
        /// Set by OnSelectedPresetChanged and reset to null by LoadAvailablePresets;
        /// GetPropertyValues reads it.
        /// </summary>
        private ShaderPreset? _currentPreset;
        private readonly GameTarget _gameTarget;
        private readonly string[] _compatibleFormats;

        /// <summary>
        /// Rebuilt whenever the shader, base name or PreserveTextures changes.
        /// </summary>
        private void UpdateTexturePreview()
        {
            if (string.IsNullOrWhiteSpace(TextureBaseName))
            {
                TexturePreview = "Enter a texture base name to preview mappings";
                return;
            }

            var mappings = GetTextureMappings();
            if (mappings.Count == 0)
            {
                TexturePreview = "No texture properties for this shader";
                return;
            }

            // Shows one "property → path" line per mapping, including preserved paths.
            var lines = mappings.Select(kv => $"{kv.Key} → {kv.Value}");
            TexturePreview = string.Join("\n", lines);
        }

        /// <summary>
        /// Reads only the profile, not the schema, so a pair that has just a schema reports that no
        /// properties are learned.
        /// </summary>
        private void UpdateTemplateInfo()
        {
            if (string.IsNullOrEmpty(SelectedShaderType))
            {
                TemplateInfo = "Select a shader to see available properties.";
                return;
            }

            var parts = SelectedShaderType.Split("::");
            if (parts.Length != 2)
            {
                TemplateInfo = "Invalid shader format.";
                return;
            }
            
            int propertyCount = 0;
            List<string> samples = new();
            string source = "";
            
            if (_dbService != null)
            {
                var currentFormat = GameFormatInfo.GetDatabaseFormatKey(_gameTarget);
                var profile = _dbService.Database.GetProfile(parts[0], parts[1], currentFormat);
                // A profile with zero defaults is treated as missing.
                if (profile != null && profile.Defaults.Count > 0)
                {
                    propertyCount = profile.Defaults.Count;
                    samples.AddRange(profile.Defaults.Keys.Take(6));
                    // SampleCount distinguishes learned profiles from built-in templates.
                    source = profile.SampleCount > 0 
                        ? $"Learned from {profile.SampleCount} samples"
                        : "Built-in template";
                }
            }
            
            if (propertyCount == 0)
            {
                TemplateInfo = "No properties learned yet. Load MTL files to build the database.";
            }
            else
            {
                var props = string.Join(", ", samples);
                // Lists the first six names; e.g. ten defaults show six names and "... (+4 more)".
                if (propertyCount > 6)
                    props += $" ... (+{propertyCount - 6} more)";
                
                TemplateInfo = $"{source}\n{propertyCount} properties: {props}";
            }
        }

        partial void OnSelectedShaderTypeChanged(string value)
        {
            // Presets reload first, so the preset reset happens before the info and preview text
            // refresh.
            LoadAvailablePresets();
            UpdateTemplateInfo();
            UpdateTexturePreview();
        }

        partial void OnSelectedPresetChanged(string value)
        {
            // Show preset info
            if (string.IsNullOrEmpty(value) || value == "(None - Use Defaults)")
            {
                // Both the marker and an empty value clear the preset and its info text.
                _currentPreset = null;
                PresetInfo = "";
                return;
            }

            if (_dbService != null && !string.IsNullOrEmpty(SelectedShaderType))
            {
                var parts = SelectedShaderType.Split("::");
                if (parts.Length == 2)
                {
                    // Re-queries the database and matches by display string; with duplicate
                    // display strings, the first preset returned wins.
                    var presets = _dbService.Database.GetPresetsForShader(parts[0], parts[1], _compatibleFormats);
                    _currentPreset = presets.FirstOrDefault(p => FormatPresetDisplay(p) == value);
                    
                    if (_currentPreset != null)
                    {
                        var fmtLabel = _currentPreset.GameFormat != null
                            ? $" ({GameFormatInfo.GetFormatDisplayName(_currentPreset.GameFormat)})"
                            : "";
                        // SourceFile may be null and is then shown as "unknown".
                        PresetInfo = $"From: {_currentPreset.MaterialName}{fmtLabel}\nSource: {_currentPreset.SourceFile ?? "unknown"}";
                    }
                }
            }
        }

        partial void OnTextureBaseNameChanged(string value)
        {
            // Keeps the preview in step with typed base-name edits.
            UpdateTexturePreview();
        }

        partial void OnPreserveTexturesChanged(bool value)
        {
            // Toggling changes whether existing paths or generated names appear, so the preview is
            // rebuilt.
            UpdateTexturePreview();
        }
    }
}
