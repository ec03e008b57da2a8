/*
 * Builds a searchable, filterable list of known material parameters from a shader database and
 * lets the user either pick one or enter a custom name and type. The constructor fills the fixed
 * type lists, loads every parameter once into a private master list, then copies a filtered subset
 * into FilteredParameters. The CommunityToolkit change hooks re-run the filter when the search
 * text or type filter changes, and raise notifications for the computed results. ResultName and
 * ResultType prefer the selected parameter over the custom fields, and CanAdd follows ResultName.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MaterialEditor.Models;
using MaterialEditor.Services;

namespace MaterialEditor.Views
{
    /// <summary>
    /// Represents a known parameter that can be added.
    /// </summary>
    public class KnownParameter
    {
        public string Name { get; set; } = "";
        public MtlPropertyType Type { get; set; }
        /// <summary>
        /// Name of the shader this entry was first found in; the sort compares it with the current
        /// shader to put local entries first.
        /// </summary>
        public string Source { get; set; } = "";
        public int ObservationCount { get; set; }
        
        public string TypeDisplay => Type.ToString();
    }
    
    public partial class AddPropertyDialogViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private readonly ShaderDatabaseService _dbService;
        /// <summary>
        /// Master list, built once in the constructor; FilteredParameters only ever holds a capped
        /// subset of it.
        /// </summary>
        private readonly List<KnownParameter> _allParameters = new();
        
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _searchText = "";
        
        /// <summary>
        /// Must equal one of the TypeFilters strings; MatchesTypeFilter treats any other value as
        /// matching every type.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _selectedTypeFilter = "All Types";
        
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private KnownParameter? _selectedParameter;
        
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _customName = "";
        
        /// <summary>
        /// Only used when nothing is selected; ParsePropertyType turns unrecognised names into
        /// String.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _customType = "String";
        
        public System.Collections.ObjectModel.ObservableCollection<KnownParameter> FilteredParameters { get; } = new();
        public System.Collections.ObjectModel.ObservableCollection<string> TypeFilters { get; } = new();
        public System.Collections.ObjectModel.ObservableCollection<string> PropertyTypes { get; } = new();
        
        /// <summary>
        /// The resulting property name (from selection or custom).
        /// </summary>
        public string ResultName => SelectedParameter?.Name ?? CustomName;
        
        /// <summary>
        /// The resulting property type.
        /// </summary>
        public MtlPropertyType ResultType => SelectedParameter?.Type ?? ParsePropertyType(CustomType);
        
        /// <summary>
        /// Whether the user has provided a valid name to add.
        /// </summary>
        public bool CanAdd => !string.IsNullOrWhiteSpace(ResultName);
        
        /// <summary>
        /// With a null service, LoadKnownParameters returns early, so the parameter list stays
        /// empty and only custom entry is possible.
        /// </summary>
        public AddPropertyDialogViewModel(ShaderDatabaseService? dbService, string? currentShader, string? currentTemplate)
        {
            _dbService = dbService;
            
            // Populate property types
            PropertyTypes.Add("Bool");
            PropertyTypes.Add("Int");
            PropertyTypes.Add("Float");
            PropertyTypes.Add("Vec2");
            PropertyTypes.Add("Vec3");
            PropertyTypes.Add("Vec4");
            PropertyTypes.Add("String");
            PropertyTypes.Add("Hash");
            
            // Populate type filters
            TypeFilters.Add("All Types");
            // These labels are matched literally by MatchesTypeFilter, so renaming one here
            // requires renaming its case there too.
            TypeFilters.Add("String (Textures)");
            TypeFilters.Add("Float");
            TypeFilters.Add("Vec4 (Colors)");
            TypeFilters.Add("Bool/Int");
            TypeFilters.Add("Hash");
            
            // Load known parameters
            LoadKnownParameters(currentShader, currentTemplate);
            
            // Initial filter
            ApplyFilter();
        }
        
        private void LoadKnownParameters(string? currentShader, string? currentTemplate)
        {
            _allParameters.Clear();
            // Keeps only the first entry for each name, and the current schema is read first, so
            // its type and count win over any other shader that defines the same name.
            var seenNames = new HashSet<string>();
            
            if (_dbService == null) return;
            
            // First, get parameters from the current shader/template
            if (!string.IsNullOrEmpty(currentShader) && !string.IsNullOrEmpty(currentTemplate))
            {
                // A schema is only looked up when both the shader and the template are non-empty.
                var schema = _dbService.Database.GetSchema(currentShader, currentTemplate);
                if (schema != null)
                {
                    foreach (var (name, prop) in schema.Properties.OrderByDescending(p => p.Value.ObservationCount))
                    {
                        if (seenNames.Add(name))
                        {
                            _allParameters.Add(new KnownParameter
                            {
                                Name = name,
                                Type = prop.Type,
                                Source = currentShader ?? "",
                                ObservationCount = prop.ObservationCount
                            });
                        }
                    }
                }
            }
            
            // Then, add parameters from other shaders
            foreach (var schema in _dbService.Database.Schemas.Values)
            {
                // Names already taken from the current schema, or from an earlier schema in this
                // loop, are skipped here.
                foreach (var (name, prop) in schema.Properties)
                {
                    if (seenNames.Add(name))
                    {
                        _allParameters.Add(new KnownParameter
                        {
                            Name = name,
                            Type = prop.Type,
                            Source = schema.Shader,
                            ObservationCount = prop.ObservationCount
                        });
                    }
                }
            }
            
            // Sort all by observation count (descending)
            _allParameters.Sort((a, b) => 
            {
                // Prioritize params from current shader
                bool aIsLocal = a.Source == currentShader;
                // An entry counts as local when its shader name matches, even if it came from
                // another template of that shader.
                bool bIsLocal = b.Source == currentShader;
                // Local entries always sort first; for example, a local entry with count 3 comes
                // before one from another shader with count 50. Entries with equal counts may
                // appear in any order, since List.Sort is not stable.
                if (aIsLocal != bIsLocal) return aIsLocal ? -1 : 1;
                return b.ObservationCount.CompareTo(a.ObservationCount);
            });
        }
        
        private void ApplyFilter()
        {
            FilteredParameters.Clear();
            
            // Both sides are lowercased, so the search is a case-insensitive substring match; an
            // empty search matches every name.
            var search = SearchText?.ToLowerInvariant() ?? "";
            
            foreach (var param in _allParameters)
            {
                // Apply search filter
                if (!string.IsNullOrEmpty(search) && !param.Name.ToLowerInvariant().Contains(search))
                    continue;
                
                // Apply type filter
                if (!MatchesTypeFilter(param.Type, SelectedTypeFilter))
                    continue;
                
                FilteredParameters.Add(param);
                
                // Limit results for performance
                if (FilteredParameters.Count >= 100)
                    break;
            }
        }
        
        private static bool MatchesTypeFilter(MtlPropertyType type, string filter)
        {
            return filter switch
            {
                "All Types" => true,
                "String (Textures)" => type == MtlPropertyType.String,
                "Float" => type == MtlPropertyType.Float,
                "Vec4 (Colors)" => type == MtlPropertyType.Vec4,
                "Bool/Int" => type == MtlPropertyType.Bool || type == MtlPropertyType.Int,
                "Hash" => type == MtlPropertyType.Hash,
                _ => true
            };
        }
        
        /// <summary>
        /// Maps the PropertyTypes labels back to the enum; any other string, including an empty
        /// one, yields String.
        /// </summary>
        private static MtlPropertyType ParsePropertyType(string typeName)
        {
            return typeName switch
            {
                "Bool" => MtlPropertyType.Bool,
                "Int" => MtlPropertyType.Int,
                "Float" => MtlPropertyType.Float,
                "Vec2" => MtlPropertyType.Vec2,
                "Vec3" => MtlPropertyType.Vec3,
                "Vec4" => MtlPropertyType.Vec4,
                "String" => MtlPropertyType.String,
                "Hash" => MtlPropertyType.Hash,
                _ => MtlPropertyType.String
            };
        }
        
        partial void OnSearchTextChanged(string value) => ApplyFilter();
        partial void OnSelectedTypeFilterChanged(string value) => ApplyFilter();
        
        /// <summary>
        /// ResultName, ResultType and CanAdd are computed, so the view only refreshes them through
        /// these explicit notifications.
        /// </summary>
        partial void OnSelectedParameterChanged(KnownParameter? value)
        {
            OnPropertyChanged(nameof(CanAdd));
            OnPropertyChanged(nameof(ResultName));
            OnPropertyChanged(nameof(ResultType));
        }
        
        /// <summary>
        /// Typing a non-blank name clears the selection, so ResultName switches to the custom name.
        /// Clearing SelectedParameter also runs OnSelectedParameterChanged, which raises ResultType
        /// as well. Blanking the name does not restore the earlier selection.
        /// </summary>
        partial void OnCustomNameChanged(string value)
        {
            // Clear selection if user is typing a custom name
            if (!string.IsNullOrWhiteSpace(value))
            {
                SelectedParameter = null;
            }
            OnPropertyChanged(nameof(CanAdd));
            OnPropertyChanged(nameof(ResultName));
        }
    }
}
