using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialEditor.Models;
using MaterialEditor.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;

namespace MaterialEditor.ViewModels
{
    public partial class MaterialViewModel : ViewModelBase
    {
        private readonly ShaderDatabaseService _dbService;
        private readonly GameTarget _gameTarget;
        private string? _predictedLinkBaseFolder;

        public MtlMaterial Material { get; }

        [ObservableProperty]
        private ObservableCollection<PropertyViewModel> _propertyViewModels = new();

        public ObservableCollection<string> AvailableShaders { get; } = new();
        public ObservableCollection<string> AvailableTemplates { get; } = new();

        // Event to request showing settings dialog
        public event Action<MaterialViewModel>? ShowSettingsDialogRequested;

        /// <summary>
        /// Properties are wrapped once here. Later code that replaces Material.Properties must
        /// rebuild PropertyViewModels through the same paths, or the two lists drift apart.
        /// </summary>
        public MaterialViewModel(MtlMaterial material, ShaderDatabaseService dbService, GameTarget gameTarget = GameTarget.WWE_2K26)
        {
            Material = material;
            _dbService = dbService;
            _gameTarget = gameTarget;

            // Load properties
            LoadProperties();
        }

        public string Name
        {
            get => Material.Name;
            set
            {
                if (Material.Name != value)
                {
                    var oldSuggestion = SuggestedShader;
                    Material.Name = value;
                    OnPropertyChanged();
                    // The predicted ".jmtl" filename embeds the slot name, so when
                    // it's unlinked we need to refresh the displayed hash text.
                    NotifyJmtlLinkChanged();
                    // Changing the slot name can change the suggested shader
                    if (_dbService.SuggestShaderForSlot(value).Shader != oldSuggestion)
                    {
                        OnPropertyChanged(nameof(SuggestedShader));
                    }
                }
            }
        }

        public string SuggestedShader => _dbService.SuggestShaderForSlot(Name).Shader;

        public string Shader
        {
            get => Material.Shader;
            set
            {
                if (Material.Shader != value)
                {
                    Material.Shader = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayName));
                    UpdateAvailableTemplates();
                }
            }
        }

        public string TemplateType
        {
            get => Material.TemplateType;
            set
            {
                if (Material.TemplateType != value)
                {
                    Material.TemplateType = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        public string DisplayName => $"{Shader}::{TemplateType}";

        public string? PredictedLinkPath
        {
            get
            {
                // Already linked → no prediction needed, the hash is authoritative.
                if (Material.TocHash != 0) return null;

                // Can't predict without a material name.
                if (string.IsNullOrEmpty(Material.Name)) return null;

                // Base folder as set by the owner, falling back to "Materials".
                string folder = _predictedLinkBaseFolder ?? "Materials";
                // Example: a slot named "body" with no folder set predicts "Materials/body.jmtl".
                // The name is used exactly as entered.
                var filename = Material.Name + ".jmtl";
                return folder + "/" + filename;
            }
        }

        /// <summary>
        /// Only an actual change raises notifications. IsLinkPredicted is not raised here because
        /// it depends only on the hash and the name.
        /// </summary>
        public void SetPredictedLinkBaseFolder(string folderName)
        {
            if (_predictedLinkBaseFolder != folderName)
            {
                _predictedLinkBaseFolder = folderName;
                OnPropertyChanged(nameof(PredictedLinkPath));
                OnPropertyChanged(nameof(TocHashDisplay));
                OnPropertyChanged(nameof(TocHashTooltip));
            }
        }

        /// <summary>
        /// Display string for the MTL's TocHash column. Three states:
        ///   - Linked: linked JMTL path, or the actual hex.
        ///   - Will be created: predicted JMTL path (slot has a name but
        ///     hasn't been pointed at any .jmtl yet).
        ///   - Unlinked: bare "Unlinked" (no name to predict from).
        /// </summary>
        public string TocHashDisplay
        {
            get
            {
                if (Material.TocHash == 0)
                {
                    var prediction = PredictedLinkPath;
                    return string.IsNullOrEmpty(prediction) ? "Unlinked" : $"Will be created: {prediction}";
                }
                // A linked slot with no recorded path shows the hash as 16 uppercase hex digits
                // with no prefix. The tooltip adds "0x".
                if (!string.IsNullOrEmpty(Material.LinkedJmtlPath))
                    return Material.LinkedJmtlPath;
                return $"{Material.TocHash:X16}";
            }
        }

        /// <summary>
        /// Tooltip for the TocHash cell. When unlinked, this spells
        /// out the consequence in-game.
        /// </summary>
        public string TocHashTooltip
        {
            get
            {
                if (Material.TocHash == 0)
                {
                    var prediction = PredictedLinkPath;
                    if (!string.IsNullOrEmpty(prediction))
                    {
                        return $"On save, this slot will write to {prediction} and the " +
                               "engine binding hash will be computed from the JMTL's virtual " +
                               "path.";
                    }
                    return "This MTL slot has no JMTL binding. In-game the engine will " +
                           "fall back to a null shader — untextured white surfaces etc.";
                }
                var hashHex = $"0x{Material.TocHash:X16}";
                if (!string.IsNullOrEmpty(Material.LinkedJmtlPath))
                {
                    return $"{Material.LinkedJmtlPath}\n{hashHex}";
                }
                return hashHex;
            }
        }

        /// <summary>
        /// True when this material slot has been bound to a .jmtl.
        /// </summary>
        public bool IsJmtlLinked => Material.TocHash != 0;

        /// <summary>
        /// True when the slot is unlinked but has a name that we can derive
        /// a predicted .jmtl path from.
        /// </summary>
        public bool IsLinkPredicted => Material.TocHash == 0 && !string.IsNullOrEmpty(PredictedLinkPath);

        /// <summary>
        /// Call this after any code path that mutates Material.TocHash or
        /// Material.LinkedJmtlPath directly without going through this
        /// ViewModel's setters.
        /// </summary>
        public void NotifyJmtlLinkChanged()
        {
            OnPropertyChanged(nameof(PredictedLinkPath));
            OnPropertyChanged(nameof(TocHashDisplay));
            OnPropertyChanged(nameof(TocHashTooltip));
            OnPropertyChanged(nameof(IsJmtlLinked));
            OnPropertyChanged(nameof(IsLinkPredicted));
        }

        // Events (separate from ShowSettingsDialogRequested which is raised by
        // the ApplyTemplate command).
        public event Action<MaterialViewModel>? BrowseJmtlRequested;
        public event Action<MaterialViewModel>? ClearJmtlLinkRequested;

        [RelayCommand]
        private void BrowseJmtl()
        {
            BrowseJmtlRequested?.Invoke(this);
        }

        [RelayCommand]
        private void ClearJmtlLink()
        {
            // The hash is cleared first so that the notifications below see the unlinked state.
            // Handlers of ClearJmtlLinkRequested also see the link already cleared.
            Material.TocHash = 0;
            Material.LinkedJmtlPath = null;
            NotifyJmtlLinkChanged();
            ClearJmtlLinkRequested?.Invoke(this);
        }

        public ShaderDatabaseService DbService => _dbService;

        private void LoadProperties()
        {
            // Each property gets its own view model whose changes are re-raised as a
            // PropertyViewModels change. The list order follows Material.Properties.
            PropertyViewModels.Clear();
            foreach (var prop in Material.Properties)
            {
                var propVm = new PropertyViewModel(prop);
                // Subscribe to property value changes
                propVm.PropertyChanged += (s, e) =>
                {
                    // Refresh the collection to trigger UI update
                    OnPropertyChanged(nameof(PropertyViewModels));
                };
                PropertyViewModels.Add(propVm);
            }
        }

        private void UpdateAvailableTemplates()
        {
            // Templates are selected via the Shader Settings dialog
        }

        [RelayCommand]
        private void ApplyTemplate()
        {
            // Show the shader settings dialog
            ShowSettingsDialogRequested?.Invoke(this);
        }

        public void ApplySettings(string newShader, string newTemplate, bool applyDefaults,
            bool preserveTextures = true, System.Collections.Generic.Dictionary<string, string>? textureMappings = null,
            ShaderPreset? preset = null)
        {
            // Store existing string/texture properties if preserving
            var existingStringProps = new System.Collections.Generic.Dictionary<string, object>();
            // The snapshot must be taken before the shader is switched, because applying a preset
            // or defaults clears Material.Properties.
            if (preserveTextures)
            {
                foreach (var prop in Material.Properties)
                {
                    if (prop.Type == MtlPropertyType.String || prop.Type == MtlPropertyType.Hash)
                    {
                        existingStringProps[prop.Name] = prop.Value;
                    }
                }
            }

            // Update the shader and template
            Shader = newShader;
            TemplateType = newTemplate;

            // Apply the preset if provided (includes flags and properties)
            if (preset != null)
            {
                ApplyPreset(preset);
            }
            else if (applyDefaults)
            {
                // Otherwise apply default properties from database if requested
                ApplyDefaultProperties();
            }

            // Apply texture mappings if provided (for shader family switching)
            if (textureMappings != null && textureMappings.Count > 0)
            {
                foreach (var (propName, textureName) in textureMappings)
                {
                    var prop = Material.Properties.FirstOrDefault(p => p.Name == propName);
                    // A mapping is applied only to an existing String property with that name.
                    // Mappings for absent or non-String properties are ignored.
                    if (prop != null && prop.Type == MtlPropertyType.String)
                    {
                        prop.Value = textureName;
                        // Update the view model
                        var propVm = PropertyViewModels.FirstOrDefault(p => p.Name == propName);
                        if (propVm != null)
                        {
                            propVm.ValueString = textureName;
                        }
                    }
                }
            }

            // Restore preserved properties ONLY if no preset was applied.
            // When a preset IS applied, the preset's values are authoritative —
            // restoring old values would overwrite the new preset.
            // Textures explicitly mapped via textureMappings still win.
            if (preserveTextures && preset == null)
            {
                foreach (var (propName, value) in existingStringProps)
                {
                    // Don't re-apply if the textureMappings already handled it
                    if (textureMappings != null && textureMappings.ContainsKey(propName))
                        continue;

                    var prop = Material.Properties.FirstOrDefault(p => p.Name == propName);
                    // A preserved value is restored only if the new property set still has a
                    // property of that name. Its old type is kept even if the new property is
                    // declared differently.
                    if (prop != null)
                    {
                        prop.Value = value;
                        // Update the view model
                        var propVm = PropertyViewModels.FirstOrDefault(p => p.Name == propName);
                        if (propVm != null)
                        {
                            propVm.RefreshValue();
                        }
                    }
                }
            }

            // Force UI refresh
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(PropertyViewModels));
        }

        /// <summary>
        /// Apply a complete preset: flags and all properties from the preset
        /// </summary>
        public void ApplyPreset(ShaderPreset preset)
        {
            // Clear existing properties
            Material.Properties.Clear();
            PropertyViewModels.Clear();

            // Apply authoritative flag values from preset
            Material.Flags.AlphaBlend = preset.AlphaBlend;
            Material.Flags.AlphaTest = preset.AlphaTest;
            Material.Flags.StandardLighting = preset.StandardLighting;
            Material.Flags.VertexShaderOpt = preset.VertexShaderOpt;

            // Add all preset properties
            foreach (var (propName, propDefault) in preset.Properties)
            {
                var newProp = new MtlPropertyValue
                {
                    Name = propName,
                    Type = propDefault.Type,
                    Value = CloneValue(propDefault.Value, propDefault.Type)
                };
                Material.Properties.Add(newProp);

                var propVm = new PropertyViewModel(newProp);
                propVm.PropertyChanged += (s, e) => OnPropertyChanged(nameof(PropertyViewModels));
                PropertyViewModels.Add(propVm);
            }
        }

        /// <summary>
        /// Add only the preset properties that are missing from the material,
        /// keeping all existing properties and flags intact.
        /// Returns the number of properties added.
        /// </summary>
        public int RepairFromPreset(ShaderPreset preset)
        {
            int added = 0;
            // Matching is by exact, case-sensitive name. A property of the same name but a
            // different type counts as present and is not replaced.
            var existingNames = new System.Collections.Generic.HashSet<string>(
                Material.Properties.Select(p => p.Name));

            foreach (var (propName, propDefault) in preset.Properties)
            {
                if (!existingNames.Contains(propName))
                {
                    var newProp = new MtlPropertyValue
                    {
                        Name = propName,
                        Type = propDefault.Type,
                        Value = CloneValue(propDefault.Value, propDefault.Type)
                    };
                    Material.Properties.Add(newProp);

                    var propVm = new PropertyViewModel(newProp);
                    propVm.PropertyChanged += (s, e) => OnPropertyChanged(nameof(PropertyViewModels));
                    PropertyViewModels.Add(propVm);
                    added++;
                }
            }

            // Notification is sent once for the whole batch, and only when something was added.
            if (added > 0)
            {
                OnPropertyChanged(nameof(PropertyViewModels));
            }

            return added;
        }

        /// <summary>
        /// Adds the database baseline properties that are missing from the material,
        /// keeping all existing properties intact.
        /// </summary>
        /// <returns>Number of properties added.</returns>
        public int RepairFromDefaults()
        {
            // The database is keyed by a per-game format string, so the same shader and template
            // pair can give different baselines for each GameTarget.
            string formatKey = MaterialEditor.Models.GameFormatInfo.GetDatabaseFormatKey(_gameTarget);
            int added = 0;
            var existingNames = new System.Collections.Generic.HashSet<string>(
                Material.Properties.Select(p => p.Name));

            var baselines = _dbService.GetBaselineDefaults(Shader, TemplateType, formatKey);
            foreach (var (propName, type, value) in baselines)
            {
                if (!existingNames.Contains(propName))
                {
                    var newProp = new MtlPropertyValue
                    {
                        Name = propName,
                        Type = type,
                        Value = value
                    };
                    Material.Properties.Add(newProp);

                    var propVm = new PropertyViewModel(newProp);
                    propVm.PropertyChanged += (s, e) => OnPropertyChanged(nameof(PropertyViewModels));
                    PropertyViewModels.Add(propVm);
                    added++;
                }
            }

            if (added > 0)
            {
                OnPropertyChanged(nameof(PropertyViewModels));
            }

            return added;
        }

        /// <summary>
        /// Returns the list of preset properties that are missing from the material (by name).
        /// </summary>
        public System.Collections.Generic.List<string> GetMissingProperties(ShaderPreset preset)
        {
            var existingNames = new System.Collections.Generic.HashSet<string>(
                Material.Properties.Select(p => p.Name));

            return preset.Properties.Keys
                .Where(name => !existingNames.Contains(name))
                .ToList();
        }

        /// <summary>
        /// Returns the list of database properties that are missing from the material (by name).
        /// </summary>
        public System.Collections.Generic.List<string> GetMissingPropertiesFromDefaults()
        {
            string formatKey = MaterialEditor.Models.GameFormatInfo.GetDatabaseFormatKey(_gameTarget);
            var existingNames = new System.Collections.Generic.HashSet<string>(
                Material.Properties.Select(p => p.Name));

            return _dbService.GetBaselineDefaults(Shader, TemplateType, formatKey)
                .Where(t => !existingNames.Contains(t.Name))
                .Select(t => t.Name)
                .ToList();
        }

        public void ApplyDefaultProperties()
        {
            string formatKey = MaterialEditor.Models.GameFormatInfo.GetDatabaseFormatKey(_gameTarget);
            var profile = _dbService.Database.GetProfile(Shader, TemplateType, formatKey);

            // Clear existing properties
            Material.Properties.Clear();
            PropertyViewModels.Clear();

            // With no profile the flags keep their current values, but the properties are still
            // cleared and rebuilt from the baselines.
            if (profile != null)
            {
                // Apply default flags
                Material.Flags.AlphaBlend = profile.DefaultAlphaBlend;
                Material.Flags.AlphaTest = profile.DefaultAlphaTest;
                Material.Flags.StandardLighting = profile.DefaultStandardLighting;
                Material.Flags.VertexShaderOpt = profile.DefaultVertexShaderOpt;
            }

            // Add baseline properties from hierarchical defaults
            var baselines = _dbService.GetBaselineDefaults(Shader, TemplateType, formatKey);
            foreach (var (name, type, value) in baselines)
            {
                var newProp = new MtlPropertyValue
                {
                    Name = name,
                    Type = type,
                    Value = value
                };
                Material.Properties.Add(newProp);

                var propVm = new PropertyViewModel(newProp);
                propVm.PropertyChanged += (s, e) => OnPropertyChanged(nameof(PropertyViewModels));
                PropertyViewModels.Add(propVm);
            }

            OnPropertyChanged(nameof(PropertyViewModels));
        }

        [RelayCommand]
        private void ApplySuggestedShader()
        {
            // The suggestion is applied directly and the settings dialog then opens through
            // ApplyTemplate, so the user can confirm or change it.
            var (suggestedShader, suggestedTemplate) = _dbService.SuggestShaderForSlot(Name);
            Shader = suggestedShader;
            TemplateType = suggestedTemplate;
            ApplyTemplate();
        }

        [RelayCommand]
        private void AddProperty()
        {
            var newProp = new MtlPropertyValue
            {
                Name = $"newProperty_{PropertyViewModels.Count}",
                Type = MtlPropertyType.Float,
                Value = 0.0f
            };
            Material.Properties.Add(newProp);

            var propVm = new PropertyViewModel(newProp);
            propVm.PropertyChanged += (s, e) => OnPropertyChanged(nameof(PropertyViewModels));
            PropertyViewModels.Add(propVm);
        }

        [RelayCommand]
        private void RemoveProperty(PropertyViewModel? propVm)
        {
            if (propVm == null) return;
            // The view model's Property is the same instance as the item in Material.Properties,
            // so removing by reference keeps both lists in step.
            Material.Properties.Remove(propVm.Property);
            PropertyViewModels.Remove(propVm);
        }

        [RelayCommand]
        private void AddPropertyFromPalette(string propertyName)
        {
            // Look up the property type from the database
            var schema = _dbService.Database.GetSchema(Shader, TemplateType, null);
            if (schema != null && schema.Properties.TryGetValue(propertyName, out var propSchema))
            {
                // Check if property already exists
                if (Material.Properties.Any(p => p.Name == propertyName))
                {
                    // Property already exists, don't add duplicate
                    return;
                }

                // Create new property with appropriate type
                var newProp = new MtlPropertyValue
                {
                    Name = propertyName,
                    Type = propSchema.Type,
                    Value = GetDefaultForType(propSchema.Type)
                };
                Material.Properties.Add(newProp);

                var propVm = new PropertyViewModel(newProp);
                propVm.PropertyChanged += (s, e) => OnPropertyChanged(nameof(PropertyViewModels));
                PropertyViewModels.Add(propVm);
            }
        }

        private object CloneValue(object? value, MtlPropertyType type)
        {
            // A null preset value still produces a typed default, so the new property never has a
            // null Value, except for types that GetDefaultForType does not cover.
            if (value == null)
            {
                // Provide defaults for null values based on type
                return GetDefaultForType(type);
            }

            // Vector types always get a fresh array whose length matches the
            // declared vector type, so materials built from the same preset
            // never share the same array instance.
            if (type == MtlPropertyType.Vec2 ||
                type == MtlPropertyType.Vec3 ||
                type == MtlPropertyType.Vec4)
            {
                // The length follows the declared type, so a preset value with extra components is
                // trimmed, e.g. [1,2,3,4] declared as Vec2 becomes [1,2].
                int targetLength = type switch
                {
                    MtlPropertyType.Vec2 => 2,
                    MtlPropertyType.Vec3 => 3,
                    MtlPropertyType.Vec4 => 4,
                    _ => 4,
                };

                // A null result means the source could not be read as the vector type, so the slot
                // gets a zeroed vector of the correct length rather than the raw value.
                var floats = ExtractFloatArray(value, targetLength);
                if (floats != null) return floats;
                return GetDefaultForType(type);
            }

            // Ensure value matches the expected type
            return type switch
            {
                MtlPropertyType.Bool or MtlPropertyType.Int => ExtractInt(value),
                MtlPropertyType.Float => ExtractFloat(value),
                MtlPropertyType.Hash => ExtractHash(value),
                _ => value
            };
        }

        /// <summary>
        /// Extract a float[] of exactly <paramref name="expectedLength"/>
        /// elements from a variety of source shapes. Always returns a fresh
        /// array instance so two materials built from the same preset can't
        /// end up aliasing the same underlying storage.
        /// </summary>
        private float[]? ExtractFloatArray(object? value, int expectedLength)
        {
            if (value == null) return null;

            // A float[] of at least the expected length — still copy to be safe.
            if (value is float[] floatArr && floatArr.Length >= expectedLength)
            {
                // Copying the first expectedLength elements means a longer source array is
                // truncated and never shared, e.g. a 4-element array read as Vec3 yields a new
                // 3-element array.
                return floatArr.Take(expectedLength).ToArray();
            }

            // JsonElement array (from round-tripping through System.Text.Json)
            if (value is JsonElement jsonElement && jsonElement.ValueKind == JsonValueKind.Array)
            {
                // Unlike the typed-array branches, a JSON array is accepted at any length: missing
                // trailing elements stay 0, and elements that are not numbers leave a 0 but still
                // use up their position.
                var floats = new float[expectedLength];
                int i = 0;
                foreach (var item in jsonElement.EnumerateArray())
                {
                    if (i >= expectedLength) break;
                    if (item.ValueKind == JsonValueKind.Number && item.TryGetSingle(out float f))
                        floats[i] = f;
                    else if (item.ValueKind == JsonValueKind.Number && item.TryGetDouble(out double d))
                        floats[i] = (float)d;
                    i++;
                }
                return floats;
            }

            // Array of doubles
            if (value is double[] doubleArr && doubleArr.Length >= expectedLength)
            {
                var floats = new float[expectedLength];
                for (int i = 0; i < expectedLength; i++)
                    floats[i] = (float)doubleArr[i];
                return floats;
            }

            // Generic array (mixed numbers / JsonElement)
            if (value is object[] objArr && objArr.Length >= expectedLength)
            {
                // Elements of any other type are left as 0 but keep their position, so an
                // element's index in the source always matches its index in the result.
                var floats = new float[expectedLength];
                for (int i = 0; i < expectedLength; i++)
                {
                    if (objArr[i] is float f) floats[i] = f;
                    else if (objArr[i] is double d) floats[i] = (float)d;
                    else if (objArr[i] is int intVal) floats[i] = intVal;
                    else if (objArr[i] is JsonElement jsonEl && jsonEl.TryGetSingle(out float jf))
                        floats[i] = jf;
                }
                return floats;
            }

            // Any other enumerable (memory views / lists)
            if (value is System.Collections.IEnumerable enumerable && value is not string)
            {
                // This branch compacts instead: values of other types are dropped, so later
                // numbers shift down. It returns a result only if enough numbers were found, and
                // otherwise falls through to null.
                var list = new System.Collections.Generic.List<float>();
                foreach (var o in enumerable)
                {
                    if (list.Count >= expectedLength) break;
                    if (o is float f) list.Add(f);
                    else if (o is double d) list.Add((float)d);
                    else if (o is int i) list.Add(i);
                    else if (o is JsonElement jsonEl && jsonEl.TryGetSingle(out float jf)) list.Add(jf);
                }
                if (list.Count >= expectedLength)
                    return list.ToArray();
            }

            return null;
        }

        private ulong ExtractHash(object? value)
        {
            if (value == null) return 0UL;

            if (value is ulong ul) return ul;
            // A negative signed value is reinterpreted bit for bit, e.g. -1 becomes
            // 0xFFFFFFFFFFFFFFFF, so the full 64-bit range survives JSON that stored it as signed.
            if (value is long l) return (ulong)l;
            if (value is uint ui) return ui;
            if (value is int i) return (ulong)i;

            if (value is JsonElement jsonElement)
            {
                if (jsonElement.TryGetUInt64(out ulong result)) return result;
                // This is tried only after the unsigned read fails, so a JSON value is read as
                // signed only when it is negative.
                if (jsonElement.TryGetInt64(out long longResult)) return (ulong)longResult;
            }

            return 0UL;
        }

        private float ExtractFloat(object? value)
        {
            if (value == null) return 0f;
            if (value is float f) return f;
            if (value is double d) return (float)d;
            if (value is int i) return i;
            if (value is JsonElement jsonElement)
            {
                if (jsonElement.TryGetSingle(out float floatVal)) return floatVal;
                if (jsonElement.TryGetDouble(out double doubleVal)) return (float)doubleVal;
            }
            return 0f;
        }

        private int ExtractInt(object? value)
        {
            if (value == null) return 0;
            if (value is int i) return i;
            if (value is long l) return (int)l;
            // Casting a float or double to int truncates toward zero, e.g. 2.9 becomes 2 and -2.9
            // becomes -2.
            if (value is float f) return (int)f;
            if (value is double d) return (int)d;
            // A JSON number outside the Int32 range falls through to the Int64 read below, which
            // keeps only the low 32 bits.
            if (value is JsonElement jsonElement && jsonElement.TryGetInt32(out int intValue))
                return intValue;
            if (value is JsonElement jsonElement2 && jsonElement2.TryGetInt64(out long longValue))
                return (int)longValue;
            return 0;
        }

        private object GetDefaultForType(MtlPropertyType type)
        {
            return type switch
            {
                MtlPropertyType.Bool => 0,
                MtlPropertyType.Int => 0,
                MtlPropertyType.Float => 0.0f,
                MtlPropertyType.Vec2 => new float[2],
                MtlPropertyType.Vec3 => new float[3],
                MtlPropertyType.Vec4 => new float[4],
                MtlPropertyType.String => "",
                MtlPropertyType.Hash => 0UL,
                _ => null!
            };
        }

    }
}
