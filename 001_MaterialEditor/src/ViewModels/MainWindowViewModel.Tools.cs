/*
 * Tool commands of the main window. Each asks the window for a file or folder through a Func event
 * and stops when the answer is null, which is a cancelled picker or no handler. It then runs a
 * service and reports through StatusMessage or a message dialog. The scan and template commands
 * save the shader database after changing it. Model-slot import adds materials to the open file,
 * or starts a new one, and marks it unsaved. The .tdb and texture hash DB builders write straight
 * to the picked file.
 */
using CommunityToolkit.Mvvm.Input;
using MaterialEditor.Models;
using MaterialEditor.Services;
using MaterialEditor.Views;

namespace MaterialEditor.ViewModels
{
    /// <summary>The main window's tools: the shader database, model-slot import, audit, .tdb and texture hash DB.</summary>
    public partial class MainWindowViewModel
    {
        /// <summary>
        /// With no OpenMtlForScanRequested handler the scan does nothing.
        /// </summary>
        [RelayCommand]
        private async Task ScanFile()
        {
            var file = OpenMtlForScanRequested == null ? null : await OpenMtlForScanRequested();
            if (file == null) return;
            DbService.ScanFile(file.Path.LocalPath);
            // The database is saved after the scan; the status shows its total schema count, not
            // how many this scan added.
            DbService.SaveDatabase();
            StatusMessage = $"Scanned {file.Name} into the shader database ({DbService.Database.Schemas.Count} schemas)";
        }

        [RelayCommand]
        private async Task ScanFolder()
        {
            var folder = OpenFolderForScanRequested == null ? null : await OpenFolderForScanRequested();
            if (folder == null) return;
            DbService.ScanDirectory(folder);
            DbService.SaveDatabase();
            StatusMessage = $"Scanned {folder} into the shader database ({DbService.Database.Schemas.Count} schemas)";
        }

        /// <summary>
        /// Needs a source folder and an output JSON path (default compiled_shaders.json);
        /// cancelling either stops before anything is written.
        /// </summary>
        [RelayCommand]
        private async Task CompileShaderParams()
        {
            var folder = OpenFolderForScanRequested == null ? null : await OpenFolderForScanRequested();
            if (folder == null) return;
            var output = SaveJsonFileRequested == null ? null : await SaveJsonFileRequested("compiled_shaders.json");
            if (output == null) return;
            DbService.CompileShaderParamsToFile(folder, output.Path.LocalPath);
            StatusMessage = $"Compiled shader params to {output.Name}";
        }

        [RelayCommand]
        private async Task ImportMdl()
        {
            var file = ImportMdlRequested == null ? null : await ImportMdlRequested();
            if (file != null) await ImportMeshesFromMdlPathAsync(file.Path.LocalPath);
        }

        /// <summary>
        /// Takes the material slot names of a model file and, as the import dialog says, adds the
        /// ones the open file lacks or starts a new file with all of them.
        /// </summary>
        public async Task ImportMeshesFromMdlPathAsync(string path)
        {
            // A reader failure counts as no slots: its message goes to the status bar, and the
            // dialog below says none were found.
            List<string> names;
            try { names = MdlSlotReader.ReadSlotNames(path); }
            catch (Exception ex) { names = new(); StatusMessage = ex.Message; }
            if (names.Count == 0)
            {
                await Message("Import model slots", $"No material slots found in {Path.GetFileName(path)}.");
                return;
            }
            // Names match case-insensitively. For example, slots Body, Eyes and Hair against an
            // open "body" give newNames Eyes and Hair.
            var existing = new HashSet<string>(Materials.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
            var newNames = names.Where(n => !existing.Contains(n)).ToList();
            // With no mode handler the import counts as cancelled. The dialog gets the open path
            // (empty for none), open material count, model file name, slot count and new-slot
            // count.
            var mode = ImportMdlModeRequested == null ? MdlImportMode.Cancel
                : await ImportMdlModeRequested(_filePath ?? "", Materials.Count, Path.GetFileName(path), names.Count, newNames.Count);
            if (mode == MdlImportMode.Cancel) return;
            // With no open file a new one is made whatever mode was picked, and it takes every
            // slot. _filePath is cleared so the next save asks for a path.
            if (mode == MdlImportMode.GenerateNew || _file == null)
            {
                _file = new MtlFile { FilePath = "" };
                (_file.Version, _file.MtlBlockVersion) = GameFormatInfo.GetVersions(SelectedGameTarget);
                _filePath = null;
                newNames = names;
            }
            string format = GameFormatInfo.GetDatabaseFormatKey(SelectedGameTarget);
            foreach (var name in newNames)
            {
                _file.Materials.Add(DbService.CreateMaterial(name, null, null, format));
                // One TOC entry of 0 per added material keeps TocEntryHashes in step with
                // Materials.
                _file.TocEntryHashes.Add(0);
            }
            // ShowMaterials rebuilds the list without marking changes, so the unsaved flag is set
            // here.
            ShowMaterials();
            HasUnsavedChanges = true;
            StatusMessage = $"Imported {newNames.Count} material slots from {Path.GetFileName(path)}";
        }

        [RelayCommand]
        private async Task AuditFile()
        {
            // A file that has never been saved has no path for the audit, so it is skipped without
            // a message.
            if (_file == null || _filePath == null) return;
            var result = new MaterialAuditService(DbService).AuditFile(_file, _filePath);
            var lines = new List<string> { result.Summary() };
            lines.AddRange(result.Entries.Select(e => e.ShortLine()));
            lines.AddRange(result.OrphanFiles.Select(o => "Orphan: " + o.GameRelativePath));
            StatusMessage = result.Summary();
            await Message("Material audit", string.Join("\n", lines));
        }

        /// <summary>Builds a .tdb of every .dds in a folder (the folder's mod root names their asset paths).</summary>
        [RelayCommand]
        private async Task BuildTdb()
        {
            var folder = OpenFolderForScanRequested == null ? null : await OpenFolderForScanRequested();
            if (folder == null) return;
            // AutoDetectModRoot starts at a file's directory. Passing the folder itself would
            // start one level up and miss a Characters or Arena folder that is the folder, so an
            // "_" entry inside it is passed.
            var root = await ModRootFor(Path.Combine(folder, "_"));
            if (root == null) return;
            var output = SaveFileRequested == null ? null : await SaveFileRequested("textures.tdb");
            if (output == null) return;
            var tdbService = new TdbFileService();
            // 2K26 gets the V6 version and entry size; every other target gets V5.
            bool is2K26 = SelectedGameTarget == GameTarget.WWE_2K26;
            var tdb = new TdbFileService.TdbFile
            {
                Version = is2K26 ? TdbFileService.VERSION_V6 : TdbFileService.VERSION_V5,
                EntrySize = is2K26 ? TdbFileService.ENTRY_SIZE_V6 : TdbFileService.ENTRY_SIZE_V5,
            };
            tdbService.MergeEntries(tdb, tdbService.ScanTexturesFromFolder(folder, root, is2K26));
            tdbService.WriteFile(tdb, output.Path.LocalPath);
            StatusMessage = $"Wrote {tdb.Entries.Count} textures to {output.Name}";
        }

        /// <summary>Builds the texture hash DB (the TEXDB input of MtlSync) of every .dds under a game root and saves it.</summary>
        [RelayCommand]
        private async Task BuildTextureHashDb()
        {
            var folder = OpenFolderForScanRequested == null ? null : await OpenFolderForScanRequested();
            if (folder == null) return;
            var output = SaveFileRequested == null ? null : await SaveFileRequested("texture_hash_db.txt");
            if (output == null) return;
            // The picked folder is used as given; no mod root is sought here, unlike BuildTdb.
            var db = TextureHashDb.BuildFromDirectory(folder);
            db.SaveToFile(output.Path.LocalPath);
            StatusMessage = $"Texture hash DB: {db.Count} textures saved to {output.Name}";
        }

        /// <summary>Loads a templates JSON into the shader database, one preset per template.</summary>
        [RelayCommand]
        private async Task LoadTemplates()
        {
            var file = OpenFileRequested == null ? null : await OpenFileRequested();
            if (file == null) return;
            var path = file.Path.LocalPath;
            List<TemplateJsonLoader.ParsedTemplate> templates;
            // Any loader exception is shown as a bad file, and nothing reaches the database.
            try { templates = new TemplateJsonLoader().LoadFromFile(path); }
            catch (Exception ex)
            {
                await Message("Load templates", $"Not a templates JSON: {ex.Message}");
                return;
            }
            string format = GameFormatInfo.GetDatabaseFormatKey(SelectedGameTarget);
            foreach (var t in templates)
            {
                // Each template becomes a material for the database to learn from, named by its
                // editor template, or by its type when that is null.
                var material = new MtlMaterial { Name = t.EditorTemplate ?? t.Type, Shader = t.Shader, TemplateType = t.Type, Flags = t.DefaultFlags, Properties = t.DefaultProperties };
                // The preset key is the editor template, else "shader::type", for example
                // "yPBR::Skin".
                DbService.LearnPresetFromMaterial(material, path, format, t.EditorTemplate ?? $"{t.Shader}::{t.Type}");
            }
            // Saved once, after every template is learned.
            DbService.SaveDatabase();
            StatusMessage = $"Loaded {templates.Count} templates into the shader database";
        }

        /// <summary>The mod root above a path, or the folder the user picks when none is found; null when cancelled.</summary>
        private async Task<string?> ModRootFor(string path)
        {
            // A root found above the path wins; the user is asked only when none is found, and
            // with no browse handler the result is null.
            var root = TextureRefService.AutoDetectModRoot(path);
            if (root != null) return root;
            var picked = BrowseModRootRequested == null ? null : await BrowseModRootRequested();
            return picked?.Path.LocalPath;
        }
    }
}
