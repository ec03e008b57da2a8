/*
 * Holds the open material set and drives the editor. Opening reads a .mtls/.mtl through
 * MtlFileService and merges a companion .jmtl folder through JmtlFileService when one is found; a
 * single .jmtl is wrapped as a one-material V6 file. The loaded file is retargeted from its
 * detected game to SelectedGameTarget and wrapped in MaterialViewModels. Edits then go both to the
 * model in _file and to its view model. _file and _filePath are the shared state: saving,
 * texture-ref syncing and JMTL linking all start from _filePath, and each added material also adds
 * a TOC entry.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialEditor.Models;
using MaterialEditor.Services;
using MaterialEditor.Views;

namespace MaterialEditor.ViewModels
{
    /// <summary>
    /// The main window's state and jobs: the open material file (.mtls / .mtl, with its companion
    /// .jmtl folder, or one .jmtl), its materials and properties, the game target it is retargeted
    /// to, saving, and the shader database. Pickers and dialogs belong to the window: each is asked
    /// for through one of the Func events below and its answer awaited.
    /// </summary>
    public partial class MainWindowViewModel : ViewModelBase
    {
        private readonly MtlFileService _mtlService = new();
        private readonly JmtlFileService _jmtlService = new();
        /// <summary>
        /// The open file, null until a file is opened, a material is added or model slots are
        /// imported.
        /// </summary>
        private MtlFile? _file;
        /// <summary>
        /// Path of the last successful open or save; null for a new file, which makes SaveFile ask
        /// for a path.
        /// </summary>
        private string? _filePath;
        /// <summary>
        /// OnMaterialChanged ignores view model changes while this is set, which ShowMaterials does
        /// during a rebuild.
        /// </summary>
        private bool _loading;

        public event Func<Task<IStorageFile?>>? OpenFileRequested;
        public event Func<Task<IStorageFile?>>? ImportMdlRequested;
        /// <summary>
        /// Arguments: open file path (empty when none), open material count, model file name, slots
        /// in the model, slots the open file lacks.
        /// </summary>
        public event Func<string, int, string, int, int, Task<MdlImportMode>>? ImportMdlModeRequested;
        public event Func<Task<IStorageFile?>>? OpenMtlForScanRequested;
        public event Func<Task<string?>>? OpenFolderForScanRequested;
        public event Func<string, Task<IStorageFile?>>? SaveFileRequested;
        public event Func<string, Task<IStorageFile?>>? SaveJsonFileRequested;
        public event Func<string, string, Task>? ShowMessageRequested;
        public event Func<MaterialViewModel, Task>? ShowMaterialSettingsRequested;
        /// <summary>
        /// The first item is the confirm flag; when it is false the other items are ignored.
        /// </summary>
        public event Func<Task<(bool, string name, string shader, string template, Dictionary<string, string>? textures, ShaderPreset? preset)>>? ShowAddMaterialDialogRequested;
        public event Func<string, string, Task<(bool, string, MtlPropertyType)?>>? ShowAddPropertyDialogRequested;
        public event Func<MtlPropertyValue, Task<MtlPropertyValue?>>? ShowPropertyEditorRequested;
        public event Func<MaterialViewModel, Task<(bool Save, ShaderPreset? Preset, bool UseDefaults)>>? ShowRepairDialogRequested;
        public event Func<MtlMaterial?, string, Task<string?>>? ShowSavePresetDialogRequested;
        public event Func<Task<IStorageFile?>>? BrowseTextureRequested;
        public event Func<Task<IStorageFolder?>>? BrowseModRootRequested;
        /// <summary>
        /// Takes the picked full path, mod root, computed game path and hash; returns the texture
        /// name, hash and game path to use, or null to cancel.
        /// </summary>
        public event Func<string, string, string, ulong, Task<(string textureName, ulong hash, string gamePath)?>>? ShowTexturePathDialogRequested;
        public event Func<string?, Task<IStorageFile?>>? BrowseJmtlFileRequested;

        /// <summary>
        /// The shader database shares this MtlFileService and is loaded before any file is opened.
        /// </summary>
        public MainWindowViewModel()
        {
            DbService = new ShaderDatabaseService(_mtlService);
            DbService.LoadDatabase();
        }

        public ShaderDatabaseService DbService { get; }

        public ObservableCollection<MaterialViewModel> Materials { get; } = new();

        public IReadOnlyList<GameTarget> GameTargets { get; } = Enum.GetValues<GameTarget>();

        [ObservableProperty] private MaterialViewModel? _selectedMaterial;
        [ObservableProperty] private PropertyViewModel? _selectedProperty;
        /// <summary>
        /// Defaults to 2K26; changing it retargets the open file through
        /// OnSelectedGameTargetChanged.
        /// </summary>
        [ObservableProperty] private GameTarget _selectedGameTarget = GameTarget.WWE_2K26;
        [ObservableProperty] private bool _hasUnsavedChanges;
        [ObservableProperty] private string _statusMessage = "Ready";
        /// <summary>
        /// Read by Save for a standalone .mtls and by SyncSingleTextureRef.
        /// </summary>
        [ObservableProperty] private bool _autoSyncTextureRefs = true;
        /// <summary>
        /// Set on open when a companion .jmtl folder was found; Save then writes the dual layout.
        /// </summary>
        [ObservableProperty] private bool _isDualFormat;

        /// <summary>
        /// With no handler this returns a completed task, so awaiting it does not fail.
        /// </summary>
        private Task Message(string title, string text) => ShowMessageRequested?.Invoke(title, text) ?? Task.CompletedTask;

        // ---- Open -------------------------------------------------------------------------

        [RelayCommand]
        private async Task OpenFile()
        {
            var file = OpenFileRequested == null ? null : await OpenFileRequested();
            if (file != null) await LoadFileFromPathAsync(file.Path.LocalPath);
        }

        /// <summary>
        /// Opens a .mtls / .mtl (merging its companion .jmtl folder) or a single .jmtl, and
        /// retargets it to the selected game target.
        /// </summary>
        public async Task LoadFileFromPathAsync(string path)
        {
            MtlFile file;
            try
            {
                // A lone .jmtl becomes a one-material V6 file with block version V4 and one TOC
                // entry of 0, so the rest of the editor treats it like a .mtls.
                if (JmtlFileService.IsJmtlPath(path))
                {
                    file = new MtlFile { Version = MtlFile.VERSION_V6, MtlBlockVersion = MtlFile.MTL_VERSION_V4, FilePath = path };
                    file.Materials.Add(_jmtlService.ReadFile(path));
                    file.TocEntryHashes.Add(0);
                }
                else
                {
                    file = _mtlService.ReadFile(path);
                    // MergeJmtlIntoMtls returns the file to use from here on.
                    if (file.JmtlSourceDir != null) file = _jmtlService.MergeJmtlIntoMtls(file, file.JmtlSourceDir);
                    // Link paths are filled after the merge by matching each TOC hash against the
                    // .jmtl files in the Materials* folders beside the file.
                    TextureRefService.PopulateLinkedJmtlPaths(file, path);
                }
            }
            catch (Exception ex)
            {
                // A failed read leaves the open file as it was; the error goes to both the status
                // bar and a dialog.
                StatusMessage = $"Could not open {Path.GetFileName(path)}: {ex.Message}";
                await Message("Open failed", StatusMessage);
                return;
            }

            // The file is swapped in only after reading succeeded.
            _file = file;
            _filePath = path;
            IsDualFormat = file.JmtlSourceDir != null;
            var source = file.DetectedGame;
            // Retargeting runs before the view models are built, so they wrap the converted
            // shaders and properties.
            bool retargeted = Retarget(source, SelectedGameTarget);
            ShowMaterials();
            // A retarget counts as an unsaved change; a plain open does not.
            HasUnsavedChanges = retargeted;
            StatusMessage = $"Opened {Path.GetFileName(path)}: {file.Materials.Count} materials, {file.VersionDescription}" +
                (retargeted ? $", retargeted from {GameFormatInfo.GetDisplayName(source)} to {GameFormatInfo.GetDisplayName(SelectedGameTarget)}" : "");
        }

        /// <summary>Moves the open file's materials and format from one game to another; false when there is nothing to do.</summary>
        private bool Retarget(GameTarget source, GameTarget target)
        {
            // Same game or no file: nothing changes, and callers keep their unsaved flag.
            if (_file == null || source == target) return false;
            foreach (var m in _file.Materials)
            {
                (m.Shader, m.TemplateType) = ShaderMapping.MapShaderAndType(m.Shader, m.TemplateType, source, target, m.Name);
                // Dropped properties are removed first, so the type pass never converts one the
                // target drops.
                m.Properties.RemoveAll(p => PropertyTypeEvolution.IsPropertyRemoved(p.Name, target));
                foreach (var p in m.Properties)
                {
                    // Only properties with a known expected type that differs from the current one
                    // are converted. For example, a name expected as Vec4 but stored as Vec3 has
                    // its value run through ConvertValue and its type set to Vec4.
                    if (PropertyTypeEvolution.GetExpectedType(p.Name, target) is not MtlPropertyType expected || expected == p.Type) continue;
                    p.Value = PropertyTypeEvolution.ConvertValue(p.Name, p.Value!, p.Type, source, target);
                    p.Type = expected;
                }
                // New properties of the target go only to materials with a shader and only when
                // the name is missing. Float-array defaults are cloned so materials do not share
                // one array.
                foreach (var (name, type, value) in PropertyTypeEvolution.GetPropertiesToAdd(target))
                    if (!string.IsNullOrEmpty(m.Shader) && !m.Properties.Any(p => p.Name == name))
                        m.Properties.Add(new MtlPropertyValue { Name = name, Type = type, Value = value is float[] a ? a.Clone() : value });
            }
            (_file.Version, _file.MtlBlockVersion) = GameFormatInfo.GetVersions(target);
            _file.WasRetargeted = true;
            return true;
        }

        /// <summary>
        /// Retargets from the old value to the new one, so each switch chains from the previous
        /// target, not from the game the file was read as.
        /// </summary>
        partial void OnSelectedGameTargetChanged(GameTarget oldValue, GameTarget newValue)
        {
            if (_file == null || !Retarget(oldValue, newValue)) return;
            ShowMaterials();
            HasUnsavedChanges = true;
            StatusMessage = $"Retargeted to {GameFormatInfo.GetDisplayName(newValue)}";
        }

        /// <summary>
        /// Rebuilds every view model from _file and selects the first, or none when the list is
        /// empty.
        /// </summary>
        private void ShowMaterials()
        {
            _loading = true;
            Materials.Clear();
            // With no file the list is only cleared.
            foreach (var m in _file?.Materials ?? new List<MtlMaterial>()) Materials.Add(Wrap(m));
            SelectedMaterial = Materials.FirstOrDefault();
            _loading = false;
        }

        private MaterialViewModel Wrap(MtlMaterial material)
        {
            // Each view model takes the target in force now; a later target change rebuilds them
            // through ShowMaterials.
            var vm = new MaterialViewModel(material, DbService, SelectedGameTarget);
            // Separators are trimmed so GetFileName does not return empty: "C:/mod/Materials/"
            // gives "Materials".
            if (_file?.JmtlSourceDir != null) vm.SetPredictedLinkBaseFolder(Path.GetFileName(_file.JmtlSourceDir.TrimEnd('/', '\\')));
            // Outside a rebuild, any property change of a material view model marks the file
            // unsaved.
            vm.PropertyChanged += OnMaterialChanged;
            vm.ShowSettingsDialogRequested += m => ShowMaterialSettingsRequested?.Invoke(m);
            vm.BrowseJmtlRequested += async m => await LinkJmtlAsync(m);
            // Only the unsaved flag and the status are set here.
            vm.ClearJmtlLinkRequested += m =>
            {
                HasUnsavedChanges = true;
                StatusMessage = $"Link of {m.Name} cleared";
            };
            return vm;
        }

        private void OnMaterialChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!_loading) HasUnsavedChanges = true;
        }

        // ---- Save -------------------------------------------------------------------------

        [RelayCommand]
        private async Task SaveFile()
        {
            // A file never opened from or saved to disk asks for a path first.
            if (_filePath == null) await SaveFileAs();
            else Save(_filePath);
        }

        [RelayCommand]
        private async Task SaveFileAs()
        {
            if (_file == null) return;
            // The picker is seeded with the current path, or with materials.mtls for a new file.
            var target = SaveFileRequested == null ? null : await SaveFileRequested(_filePath ?? "materials.mtls");
            if (target != null) Save(target.Path.LocalPath);
        }

        /// <summary>
        /// Writes a single .jmtl, the dual format (the .jmtl folder and a stub .mtls) or a standalone
        /// .mtls, by the path and the dual-format toggle.
        /// </summary>
        private void Save(string path)
        {
            if (_file == null) return;
            try
            {
                if (JmtlFileService.IsJmtlPath(path))
                {
                    // A .jmtl path writes one material: the selected one, else the first. The
                    // character flag depends on whether the path lies under a Characters folder.
                    var material = SelectedMaterial?.Material ?? _file.Materials.First();
                    File.WriteAllBytes(path, _jmtlService.BuildJmtl(material, TextureRefService.IsCharacterPath(path)));
                }
                else if (IsDualFormat)
                {
                    // Saved elsewhere, the .jmtl files go to the Materials folder beside the new file.
                    if (path != _filePath) _file.JmtlSourceDir = null;
                    _jmtlService.WriteDirectory(_file, path);
                }
                else
                {
                    // TOC hashes are copied from the materials into the file's list before refs
                    // are synced and the file is written.
                    _file.SyncTocHashesFromMaterials();
                    // Refs are synced against the save path, so a save elsewhere uses the texture
                    // folders of that location.
                    if (AutoSyncTextureRefs) TextureRefService.SyncMaterialRefs(_file.Materials, path);
                    _mtlService.WriteFile(_file, path);
                }
                // Reached only after the write succeeded; a failed save keeps the old path and the
                // unsaved flag.
                _filePath = path;
                // The save may have set TOC hashes: the slots show them, and that is no edit.
                foreach (var m in Materials) m.NotifyJmtlLinkChanged();
                HasUnsavedChanges = false;
                StatusMessage = $"Saved {Path.GetFileName(path)}" + (IsDualFormat && !JmtlFileService.IsJmtlPath(path) ? " (dual format)" : "");
            }
            catch (Exception ex)
            {
                // Save errors go only to the status bar, not to a dialog.
                StatusMessage = $"Save failed: {ex.Message}";
            }
        }

        // ---- Materials and properties -----------------------------------------------------

        [RelayCommand]
        private async Task AddMaterial()
        {
            if (ShowAddMaterialDialogRequested == null) return;
            var (ok, name, shader, template, textures, preset) = await ShowAddMaterialDialogRequested();
            if (!ok) return;
            // The first material creates a file. The versions are set from the current target on
            // every add, including for an already open file.
            _file ??= new MtlFile { FilePath = "" };
            (_file.Version, _file.MtlBlockVersion) = GameFormatInfo.GetVersions(SelectedGameTarget);
            var material = DbService.CreateMaterial(name, shader, template, GameFormatInfo.GetDatabaseFormatKey(SelectedGameTarget));
            _file.Materials.Add(material);
            // One TOC entry per material keeps TocEntryHashes in step with Materials.
            _file.TocEntryHashes.Add(0);
            var vm = Wrap(material);
            vm.ApplySettings(shader, template, false, false, textures, preset);
            // The view model is appended instead of rebuilt, so the other slots keep their view
            // models.
            Materials.Add(vm);
            SelectedMaterial = vm;
            HasUnsavedChanges = true;
            StatusMessage = $"Added material {name}";
        }

        [RelayCommand]
        private async Task AddProperty()
        {
            if (SelectedMaterial is not MaterialViewModel material || ShowAddPropertyDialogRequested == null) return;
            var answer = await ShowAddPropertyDialogRequested(material.Shader, material.TemplateType);
            // Proceeds only on a non-null answer whose flag is true, taking its name and type.
            if (answer is not (true, var name, var type)) return;
            // The new property starts at its type's default value.
            AddPropertyTo(material, new MtlPropertyValue { Name = name, Type = type, Value = PropertyViewModel.GetDefaultForType(type) });
            StatusMessage = $"Added property {name}";
        }

        /// <summary>Replaces the selected property by what PropertyEditorDialog gives back.</summary>
        [RelayCommand]
        private async Task EditProperty()
        {
            if (SelectedMaterial is not MaterialViewModel material || SelectedProperty is not PropertyViewModel property || ShowPropertyEditorRequested == null) return;
            var edited = await ShowPropertyEditorRequested(property.Property);
            if (edited == null) return;
            // The edit keeps the old position. The index is read before removal; the view model
            // index is clamped to the list count after removal; an index of -1 (not found) becomes
            // 0, which puts the property first.
            int index = material.Material.Properties.IndexOf(property.Property);
            material.RemovePropertyCommand.Execute(property);
            material.Material.Properties.Insert(Math.Max(0, index), edited);
            var vm = new PropertyViewModel(edited);
            material.PropertyViewModels.Insert(Math.Max(0, Math.Min(index, material.PropertyViewModels.Count)), vm);
            SelectedProperty = vm;
            HasUnsavedChanges = true;
            StatusMessage = $"Property {edited.Name} updated";
        }

        [RelayCommand]
        private void RemoveProperty()
        {
            if (SelectedMaterial is not MaterialViewModel material || SelectedProperty is not PropertyViewModel property) return;
            material.RemovePropertyCommand.Execute(property);
            // The removed view model is gone, so the selection is cleared.
            SelectedProperty = null;
            HasUnsavedChanges = true;
            StatusMessage = $"Removed property {property.Name}";
        }

        private void AddPropertyTo(MaterialViewModel material, MtlPropertyValue property)
        {
            // Both the model and the view model list get the property, so it is shown and also
            // saved.
            material.Material.Properties.Add(property);
            material.PropertyViewModels.Add(new PropertyViewModel(property));
            HasUnsavedChanges = true;
        }

        [RelayCommand]
        private void ModifyMaterial() => SelectedMaterial?.ApplyTemplateCommand.Execute(null);

        [RelayCommand]
        private void SuggestShader() => SelectedMaterial?.ApplySuggestedShaderCommand.Execute(null);

        [RelayCommand]
        private async Task RepairMaterial()
        {
            if (SelectedMaterial is not MaterialViewModel material || ShowRepairDialogRequested == null) return;
            var (save, preset, useDefaults) = await ShowRepairDialogRequested(material);
            if (!save) return;
            // A returned preset is used unless defaults were asked for; the count is the number of
            // properties added.
            int added = preset != null && !useDefaults ? material.RepairFromPreset(preset) : material.RepairFromDefaults();
            HasUnsavedChanges = true;
            StatusMessage = $"Repaired {material.Name}: {added} properties added";
        }

        [RelayCommand]
        private async Task SavePreset()
        {
            if (SelectedMaterial is not MaterialViewModel material || ShowSavePresetDialogRequested == null) return;
            // The dialog suggests "Custom <name>"; a blank answer cancels.
            var name = await ShowSavePresetDialogRequested(material.Material, $"Custom {material.Name}");
            if (string.IsNullOrWhiteSpace(name)) return;
            // Learned against the current path (empty for a new file) and the target's format key,
            // then saved.
            DbService.LearnPresetFromMaterial(material.Material, _filePath ?? "", GameFormatInfo.GetDatabaseFormatKey(SelectedGameTarget), name);
            DbService.SaveDatabase();
            StatusMessage = $"Preset \"{name}\" saved";
        }

        // ---- Texture refs and JMTL links --------------------------------------------------

        /// <summary>
        /// With auto-sync on, sets the "@ref" companion of a texture-name property to the path hash
        /// of the texture of that name in the file's Textures* folders (and their 2d/ folders).
        /// </summary>
        public void SyncSingleTextureRef(MtlMaterial material, string propertyName)
        {
            // Without auto-sync or a file path there is no mod root or texture folder to look in.
            if (!AutoSyncTextureRefs || _filePath == null) return;
            var name = material.Properties.FirstOrDefault(p => p.Name == propertyName)?.Value?.ToString();
            var refProp = material.Properties.FirstOrDefault(p => p.Name == propertyName + "@ref");
            var modRoot = TextureRefService.AutoDetectModRoot(_filePath);
            var dir = Path.GetDirectoryName(Path.GetFullPath(_filePath));
            if (string.IsNullOrEmpty(name) || refProp == null || modRoot == null || dir == null) return;
            // Textures match by file name without extension, ignoring case, so "Skin_D.tex" finds
            // skin_d.dds; the first match found wins.
            var dds = MaterialAuditService.EnumerateLocalDdsFiles(dir).Select(f => f.fullPath)
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));
            if (dds == null) return;
            // The ref becomes the FNV-1a hash of the texture's game path under the mod root.
            refProp.Value = TextureRefService.ComputeHashWithRoot(dds, modRoot).hash;
            HasUnsavedChanges = true;
            StatusMessage = $"{propertyName}@ref synced to {Path.GetFileName(dds)}";
        }

        /// <summary>Picks a texture and sets the texture-name property and its "@ref" hash; true when something changed.</summary>
        public Task<bool> BrowseAndSetTextureAsync(MtlMaterial material, string propertyName) =>
            BrowseTextureAsync(material, propertyName, propertyName + "@ref");

        /// <summary>Picks a texture and sets this "@ref" property to its hash; true when it changed.</summary>
        public Task<bool> BrowseAndSetRefHashAsync(MtlMaterial material, string refPropertyName) =>
            BrowseTextureAsync(material, null, refPropertyName);

        private async Task<bool> BrowseTextureAsync(MtlMaterial material, string? nameProperty, string refProperty)
        {
            var picked = BrowseTextureRequested == null ? null : await BrowseTextureRequested();
            if (picked == null) return false;
            string fullPath = picked.Path.LocalPath;
            // The root is sought above the picked texture, then above the open file (or the
            // texture again), and only then asked of the user.
            var root = TextureRefService.AutoDetectModRoot(fullPath) ?? await ModRootFor(_filePath ?? fullPath);
            if (root == null) return false;
            var (gamePath, hash) = TextureRefService.ComputeHashWithRoot(fullPath, root);
            var chosen = ShowTexturePathDialogRequested == null ? null : await ShowTexturePathDialogRequested(fullPath, root, gamePath, hash);
            // The dialog may change the name, hash and path; null cancels and nothing is set.
            if (chosen is not var (textureName, finalHash, finalPath)) return false;

            // The name is set only when that property exists and is a String; unlike the ref, it
            // is never created.
            if (nameProperty != null && material.Properties.FirstOrDefault(p => p.Name == nameProperty) is MtlPropertyValue nameProp && nameProp.Type == MtlPropertyType.String)
                nameProp.Value = textureName;
            var refProp = material.Properties.FirstOrDefault(p => p.Name == refProperty);
            // A missing ref is created as a Hash. On the selected material it also gets a view
            // model; otherwise only the model gets it.
            if (refProp == null)
            {
                refProp = new MtlPropertyValue { Name = refProperty, Type = MtlPropertyType.Hash };
                if (SelectedMaterial?.Material == material) AddPropertyTo(SelectedMaterial, refProp);
                else material.Properties.Add(refProp);
            }
            refProp.Value = finalHash;
            HasUnsavedChanges = true;
            // The hash is shown as 16 hex digits, for example 0x00000000000000FF.
            StatusMessage = $"{refProperty} = 0x{finalHash:X16} ({finalPath})";
            return true;
        }

        /// <summary>Links a slot to a .jmtl: its TOC hash becomes the hash of the file's game path.</summary>
        private async Task LinkJmtlAsync(MaterialViewModel material)
        {
            // The picker starts in the companion folder, else in the open file's folder, else with
            // no folder.
            var startDir = _file?.JmtlSourceDir ?? (_filePath == null ? null : Path.GetDirectoryName(_filePath));
            var picked = BrowseJmtlFileRequested == null ? null : await BrowseJmtlFileRequested(startDir);
            if (picked == null) return;
            string path = picked.Path.LocalPath;
            var root = await ModRootFor(path);
            if (root == null) return;
            var (gamePath, hash) = TextureRefService.ComputeHashWithRoot(path, root);
            // A hash of 0 means the file is not under the root, so no link is set.
            if (hash == 0)
            {
                await Message("Link JMTL", "The .jmtl is not under the chosen root folder.");
                return;
            }
            // The TOC hash and link path are set on the model; NotifyJmtlLinkChanged lets the slot
            // show the new link.
            material.Material.TocHash = hash;
            material.Material.LinkedJmtlPath = gamePath;
            material.NotifyJmtlLinkChanged();
            HasUnsavedChanges = true;
            StatusMessage = $"{material.Name} linked to {gamePath}";
        }
    }
}
