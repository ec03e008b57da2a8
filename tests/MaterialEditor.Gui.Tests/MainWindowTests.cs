/*
 * Drives MainWindowViewModel, and once a whole MainWindow, through open, save, edit, material,
 * preset, texture and link jobs on Avalonia's headless dispatcher. Each test body runs inside
 * GuiSession.Run, so windows and view models are made on the UI thread. Sample files come from an
 * EditorFiles made for each test. Dialog and picker events are answered with fixed replies, or
 * with storage items from GuiSession.File. Results are checked both in the view models and in what
 * MtlFileService reads back from disk. The "Gui" collection runs the tests one at a time, because
 * GuiSession moves the process's current folder, where the shader database is saved.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using MaterialEditor.Models;
using MaterialEditor.Services;
using MaterialEditor.ViewModels;
using MaterialEditor.Views;
using Xunit;

namespace MaterialEditor.Gui.Tests;

/// <summary>The open, save and edit jobs of the material editor, through MainWindowViewModel as the window joins it.</summary>
[Collection("Gui")]
public class MainWindowTests(GuiSession gui) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of this class for every test, so each test gets its own
    /// EditorFiles, disposed by Dispose below when the test ends.
    /// </summary>
    private readonly EditorFiles _files = new();

    public void Dispose() => _files.Dispose();

    private static ulong Fnv(string gamePath) => TextureRefService.ComputeFnv1aLower(gamePath);

    [Fact]
    public Task Start_WindowShowsItsListsSelectorMenuAndStatus() => gui.Run(async () =>
    {
        var window = new MainWindow();
        window.Show();
        // The window creates its own view model as DataContext, so the test drives the same
        // instance the controls are bound to.
        var vm = (MainWindowViewModel)window.DataContext!;
        await vm.LoadFileFromPathAsync(_files.Dual(_files.CharDir));
        // Draining the dispatcher queue lets the bindings apply and the list containers get
        // realized, so the control queries below see the loaded file.
        Dispatcher.UIThread.RunJobs();

        var materials = window.FindControl<ListBox>("MaterialList")!;
        // Row text is collected from every TextBlock inside the realized containers, so a
        // material's name and its shader both count as row text.
        var rows = materials.GetRealizedContainers().SelectMany(c => c.GetLogicalDescendants()).OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Body", rows);
        Assert.Contains("yCh_gear", rows);
        var properties = window.FindControl<ListBox>("PropertyList")!;
        Assert.Equal(3, properties.ItemCount);
        // Each property row holds a Button tagged with its PropertyViewModel. Only visible buttons
        // are counted, and exactly one is expected: the one on colorMap@ref.
        var browsable = properties.GetRealizedContainers().SelectMany(c => c.GetLogicalDescendants()).OfType<Button>()
            .Where(b => b.IsVisible).Select(b => ((PropertyViewModel)b.Tag!).Name);
        Assert.Equal("colorMap@ref", Assert.Single(browsable));
        Assert.Equal(7, window.FindControl<ComboBox>("GameTargetBox")!.ItemCount);
        Assert.NotEmpty(window.GetLogicalDescendants().OfType<Menu>());
        Assert.StartsWith("Opened foo.mtls", vm.StatusMessage);
        window.Close();
    });

    [Fact]
    public Task Open_ByPickerAndDrop_MergesCompanionAndRetargets() => gui.Run(async () =>
    {
        string path = _files.Dual(_files.CharDir);
        // The target is chosen before the file opens, so the load retargets it from its detected
        // game. That is why the status message mentions retargeting and the file counts as unsaved
        // right after opening.
        var vm = new MainWindowViewModel { SelectedGameTarget = GameTarget.WWE_2K25 };
        // Answering the picker event with a real storage item sends OpenFileCommand down the same
        // path a file dialog would.
        vm.OpenFileRequested += () => gui.File(path);
        await vm.OpenFileCommand.ExecuteAsync(null);

        // Names come from the hollow .mtls, while the shader and exposure come from the merged
        // companion .jmtl files.
        Assert.Equal(new[] { "Body", "Head" }, vm.Materials.Select(m => m.Name));
        Assert.Equal("yCh_gear", vm.Materials[0].Shader);
        Assert.Equal(1.5f, vm.Materials[0].Material.Properties.Single(p => p.Name == "exposure").Value);
        Assert.True(vm.IsDualFormat);
        Assert.True(vm.HasUnsavedChanges);
        Assert.Contains("retargeted from WWE 2K26 to WWE 2K25", vm.StatusMessage);

        // A dropped .jmtl opens on its own.
        await vm.LoadFileFromPathAsync(Path.Combine(_files.CharDir, "Materials", "Head.jmtl"));
        // Opening a standalone .jmtl replaces the list with that single material rather than
        // adding to it.
        Assert.Equal("Head", Assert.Single(vm.Materials).Name);
    });

    [Fact]
    public Task Open_FileThatIsNotAMaterialFile_ReportsAndKeepsTheOpenOne() => gui.Run(async () =>
    {
        var vm = new MainWindowViewModel();
        await vm.LoadFileFromPathAsync(_files.Inline(_files.Root));
        string bad = Path.Combine(_files.Root, "notes.mtls");
        File.WriteAllText(bad, "just some text, not a material file");
        string? shown = null;
        vm.ShowMessageRequested += (_, text) => { shown = text; return Task.CompletedTask; };

        // The failed open is reported through ShowMessageRequested. The two materials from the
        // earlier file stay loaded.
        await vm.LoadFileFromPathAsync(bad);
        Assert.StartsWith("Could not open notes.mtls", shown);
        Assert.Equal(2, vm.Materials.Count);
        // The save goes to foo.mtls, which shows the failed open also left the current file path
        // on the earlier file.
        vm.Materials[0].PropertyViewModels.Single(p => p.Name == "exposure").ValueString = "3";
        await vm.SaveFileCommand.ExecuteAsync(null);
        Assert.Equal(3f, new MtlFileService().ReadFile(Path.Combine(_files.Root, "foo.mtls")).Materials[0].Properties.Single(p => p.Name == "exposure").Value);
    });

    [Fact]
    public Task Save_StandaloneThenDualFormat_WritesTheEditsAndClearsUnsaved() => gui.Run(async () =>
    {
        string path = _files.Inline(_files.Root);
        var vm = new MainWindowViewModel();
        await vm.LoadFileFromPathAsync(path);
        // A plain load with no retarget starts clean; only the edit below sets HasUnsavedChanges.
        Assert.False(vm.HasUnsavedChanges);

        vm.Materials[0].PropertyViewModels.Single(p => p.Name == "exposure").ValueString = "2.5";
        Assert.True(vm.HasUnsavedChanges);
        await vm.SaveFileCommand.ExecuteAsync(null);
        Assert.False(vm.HasUnsavedChanges);
        Assert.Equal(2.5f, new MtlFileService().ReadFile(path).Materials[0].Properties.Single(p => p.Name == "exposure").Value);

        vm.IsDualFormat = true;
        string next = Path.Combine(_files.Dir("dual"), "dual.mtls");
        // The handler reads the local next each time it runs, so reassigning next later sends the
        // second Save As to the copy folder. Touch makes sure the path exists before the storage
        // item is looked up.
        vm.SaveFileRequested += name => gui.File(Touch(next));
        await vm.SaveFileAsCommand.ExecuteAsync(null);
        string bodyJmtl = Path.Combine(_files.Root, "dual", "Materials", "Body.jmtl");
        Assert.True(File.Exists(bodyJmtl));
        // In dual format the .mtls keeps no properties; they go to Materials/Body.jmtl beside it.
        Assert.Empty(new MtlFileService().ReadFile(next).Materials[0].Properties);

        // Save As of the dual file to another folder writes the Materials folder beside it and leaves the old one.
        var before = File.ReadAllBytes(bodyJmtl);
        vm.Materials[0].PropertyViewModels.Single(p => p.Name == "exposure").ValueString = "4";
        next = Path.Combine(_files.Dir("copy"), "copy.mtls");
        await vm.SaveFileAsCommand.ExecuteAsync(null);
        // The second Save As writes under copy/, so the dual folder's Body.jmtl keeps its bytes
        // even though exposure changed to 4.
        Assert.Equal(before, File.ReadAllBytes(bodyJmtl));
        // Reloading the copy merges its own Materials folder, which proves the edit of 4 was
        // written there.
        await vm.LoadFileFromPathAsync(next);
        Assert.Equal(4f, vm.Materials[0].Material.Properties.Single(p => p.Name == "exposure").Value);
    });

    /// <summary>
    /// Creates an empty file only when none exists, so an existing file's bytes are never cleared.
    /// It returns the path so the call can feed gui.File directly.
    /// </summary>
    private static string Touch(string path)
    {
        if (!File.Exists(path)) File.WriteAllBytes(path, Array.Empty<byte>());
        return path;
    }

    [Fact]
    public Task EditProperties_InlineWithRefAutoSync_EditorDialogAddAndRemove() => gui.Run(async () =>
    {
        string path = _files.Inline(_files.CharDir);
        // Puts skin_d.dds under the mod's Characters/Foo/Textures, so the name skin_d can resolve
        // to a game path during ref sync.
        _files.Dds(_files.Dir("mod", "Characters", "Foo", "Textures"), "skin_d.dds");
        var vm = new MainWindowViewModel();
        await vm.LoadFileFromPathAsync(path);
        var body = vm.Materials[0];
        var colorMap = body.PropertyViewModels.Single(p => p.Name == "colorMap");
        var changed = new List<string?>();
        colorMap.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        colorMap.ValueString = "skin_d";
        Assert.Contains(nameof(PropertyViewModel.DisplayValue), changed);
        // With auto sync on, the name skin_d becomes the hash of
        // Characters/Foo/Textures/skin_d.tex.
        vm.SyncSingleTextureRef(body.Material, "colorMap");
        Assert.Equal(Fnv("Characters/Foo/Textures/skin_d.tex"), body.Material.Properties.Single(p => p.Name == "colorMap@ref").Value);
        vm.AutoSyncTextureRefs = false;
        body.Material.Properties.Single(p => p.Name == "colorMap@ref").Value = 7UL;
        // With AutoSyncTextureRefs off, the sync leaves the hand-set ref of 7 untouched.
        vm.SyncSingleTextureRef(body.Material, "colorMap");
        Assert.Equal(7UL, body.Material.Properties.Single(p => p.Name == "colorMap@ref").Value);

        vm.SelectedProperty = body.PropertyViewModels.Single(p => p.Name == "exposure");
        vm.ShowPropertyEditorRequested += p => Task.FromResult<MtlPropertyValue?>(new MtlPropertyValue { Name = "exposureScale", Type = MtlPropertyType.Vec2, Value = new[] { 1f, 2f } });
        // The editor dialog's answer replaces both name and type, and the property keeps index 0
        // in the model and in the view-model list.
        await vm.EditPropertyCommand.ExecuteAsync(null);
        Assert.Equal("exposureScale", body.Material.Properties[0].Name);
        Assert.Equal("exposureScale", body.PropertyViewModels[0].Name);

        vm.ShowAddPropertyDialogRequested += (shader, template) => Task.FromResult<(bool, string, MtlPropertyType)?>((true, "g_specIntensity", MtlPropertyType.Float));
        await vm.AddPropertyCommand.ExecuteAsync(null);
        // A newly added Float property starts at 0.
        Assert.Equal(0f, body.Material.Properties.Single(p => p.Name == "g_specIntensity").Value);

        vm.SelectedProperty = body.PropertyViewModels.Single(p => p.Name == "colorMap");
        vm.RemovePropertyCommand.Execute(null);
        Assert.DoesNotContain(body.Material.Properties, p => p.Name == "colorMap");
        // After removal the model and view-model lists must still line up one to one.
        Assert.Equal(body.Material.Properties.Count, body.PropertyViewModels.Count);
    });

    [Fact]
    public Task Materials_AddModifyAndSuggestShader() => gui.Run(async () =>
    {
        var vm = new MainWindowViewModel();
        string path = _files.Inline(_files.Root);
        // Scanning the file first teaches the shader database its materials, and
        // SuggestShaderForSlot later draws on that.
        vm.DbService.ScanFile(path);
        await vm.LoadFileFromPathAsync(path);
        var textures = new Dictionary<string, string> { ["colorMap"] = "zed_cape_color" };
        // The dialog answer is: accepted, name Cape, shader, template, a colorMap texture name,
        // and no preset.
        vm.ShowAddMaterialDialogRequested += () => Task.FromResult<(bool, string, string, string, Dictionary<string, string>?, ShaderPreset?)>((true, "Cape", "yCh_gear", "Normal", textures, null));
        MaterialViewModel? settingsFor = null;
        vm.ShowMaterialSettingsRequested += m => { settingsFor = m; return Task.CompletedTask; };

        await vm.AddMaterialCommand.ExecuteAsync(null);
        Assert.Equal(3, vm.Materials.Count);
        // The new material is appended as the third entry and becomes the selection that
        // ModifyMaterialCommand then acts on.
        Assert.Equal(("Cape", "yCh_gear"), (vm.SelectedMaterial!.Name, vm.SelectedMaterial.Shader));
        Assert.Equal("zed_cape_color", vm.SelectedMaterial.Material.Properties.Single(p => p.Name == "colorMap").Value);

        vm.ModifyMaterialCommand.Execute(null);
        Assert.Same(vm.SelectedMaterial, settingsFor);

        settingsFor = null;
        vm.SelectedMaterial = vm.Materials[0];
        vm.SuggestShaderCommand.Execute(null);
        Assert.Same(vm.Materials[0], settingsFor);
        // The suggestion both changes Body's shader to the database's choice for that slot and
        // opens the settings event for it.
        Assert.Equal(vm.DbService.SuggestShaderForSlot("Body").Shader, vm.Materials[0].Shader);
    });

    [Fact]
    public Task RepairAndSavePreset() => gui.Run(async () =>
    {
        var vm = new MainWindowViewModel();
        await vm.LoadFileFromPathAsync(_files.Inline(_files.Root));
        var body = vm.Materials[0];
        // The missing names are captured before the repair, so the assertions below can check that
        // each one was added.
        var missing = body.GetMissingPropertiesFromDefaults();
        (bool, ShaderPreset?, bool) repair = (true, null, true);
        // The handler reads the local repair when it is called, so reassigning it below changes
        // the answer for the second repair.
        vm.ShowRepairDialogRequested += m => Task.FromResult(repair);
        await vm.RepairMaterialCommand.ExecuteAsync(null);
        Assert.All(missing, name => Assert.Contains(body.Material.Properties, p => p.Name == name));
        Assert.Empty(body.GetMissingPropertiesFromDefaults());

        // A preset vector read from JSON may hold a null; it repairs as 0 in its place.
        var tint = new PropertyDefault { Type = MtlPropertyType.Vec3, Value = JsonSerializer.SerializeToElement(new float?[] { 1f, null, 3f }) };
        repair = (true, new ShaderPreset { Properties = { ["g_tint"] = tint } }, false);
        await vm.RepairMaterialCommand.ExecuteAsync(null);
        Assert.Equal(new[] { 1f, 0f, 3f }, body.Material.Properties.Single(p => p.Name == "g_tint").Value);

        vm.ShowSavePresetDialogRequested += (m, suggested) => Task.FromResult<string?>("My gear");
        await vm.SavePresetCommand.ExecuteAsync(null);
        Assert.Contains(vm.DbService.Database.Presets.Values, p => p.Name == "My gear" && p.Shader == "yCh_gear");
        // The database is saved under the current folder, which GuiSession set to WorkDir.
        Assert.True(File.Exists(Path.Combine(gui.WorkDir, "shader_database.json.gz")));

        // Saved again under the same name after an edit, then once more after undoing it: the last save stands.
        var exposure = body.PropertyViewModels.Single(p => p.Name == "exposure");
        exposure.ValueString = "2.5";
        await vm.SavePresetCommand.ExecuteAsync(null);
        exposure.ValueString = "1.5";
        await vm.SavePresetCommand.ExecuteAsync(null);
        // Single proves that saving under an existing name replaced the entry instead of adding a
        // second one, and the later value 1.5 won.
        Assert.Equal(1.5f, vm.DbService.Database.Presets.Values.Single(p => p.Name == "My gear").Properties["exposure"].Value);
    });

    [Fact]
    public Task BrowseTexture_SetsNameAndRefHashThroughTheTexturePathDialog() => gui.Run(async () =>
    {
        var vm = new MainWindowViewModel();
        await vm.LoadFileFromPathAsync(_files.Inline(_files.CharDir));
        string dds = _files.Dds(_files.Dir("mod", "Characters", "Foo", "Textures_Alt"), "new_d.dds");
        vm.BrowseTextureRequested += () => gui.File(dds);
        (string, string, string, ulong)? asked = null;
        // Records what the view model passes to the dialog and answers with the name new_d,
        // keeping the hash and game path it was given.
        vm.ShowTexturePathDialogRequested += (full, root, gamePath, hash) =>
        {
            asked = (full, root, gamePath, hash);
            return Task.FromResult<(string, ulong, string)?>(("new_d", hash, gamePath));
        };

        var body = vm.Materials[0].Material;
        Assert.True(await vm.BrowseAndSetTextureAsync(body, "colorMap"));
        // The mod root is found as Root/mod from the picked file. The game path swaps .dds for
        // .tex and uses forward slashes, and the hash is that path's FNV.
        Assert.Equal((dds, Path.Combine(_files.Root, "mod"), "Characters/Foo/Textures_Alt/new_d.tex", Fnv("Characters/Foo/Textures_Alt/new_d.tex")), asked);
        Assert.Equal("new_d", body.Properties.Single(p => p.Name == "colorMap").Value);
        Assert.Equal(Fnv("Characters/Foo/Textures_Alt/new_d.tex"), body.Properties.Single(p => p.Name == "colorMap@ref").Value);

        // The ref-only browse uses the same picker but writes just the hash, here into the second
        // material's nrMap@ref.
        Assert.True(await vm.BrowseAndSetRefHashAsync(vm.Materials[1].Material, "nrMap@ref"));
        Assert.Equal(Fnv("Characters/Foo/Textures_Alt/new_d.tex"), vm.Materials[1].Material.Properties.Single(p => p.Name == "nrMap@ref").Value);
    });

    [Fact]
    public Task LinkSlotToJmtl_ThenClearTheLink() => gui.Run(async () =>
    {
        string path = _files.Dual(_files.CharDir);
        var vm = new MainWindowViewModel();
        await vm.LoadFileFromPathAsync(path);
        string? startDir = null;
        vm.BrowseJmtlFileRequested += dir => { startDir = dir; return gui.File(Path.Combine(_files.CharDir, "Materials", "Head.jmtl")); };
        var body = vm.Materials[0];

        body.BrowseJmtlCommand.Execute(null);
        // BrowseJmtlCommand is not awaited, so the test polls up to 50 times, 10 ms apart (about
        // half a second), until TocHash changes.
        for (int i = 0; i < 50 && body.Material.TocHash != Fnv("Characters/Foo/Materials/Head.jmtl"); i++) await Task.Delay(10);
        // The picker starts in the Materials folder beside the open file.
        Assert.Equal(Path.Combine(_files.CharDir, "Materials"), startDir);
        Assert.Equal(Fnv("Characters/Foo/Materials/Head.jmtl"), body.Material.TocHash);
        // The display shows the resolved game path rather than the raw hash.
        Assert.Equal("Characters/Foo/Materials/Head.jmtl", body.TocHashDisplay);

        body.ClearJmtlLinkCommand.Execute(null);
        // Clearing the link sets TocHash to 0 and marks the file as unsaved.
        Assert.Equal(0UL, body.Material.TocHash);
        Assert.True(vm.HasUnsavedChanges);
    });

    [Fact]
    public Task ChangeGameTarget_RetargetsTheOpenFile() => gui.Run(async () =>
    {
        string path = _files.Inline(_files.Root);
        var vm = new MainWindowViewModel();
        await vm.LoadFileFromPathAsync(path);
        vm.SelectedGameTarget = GameTarget.WWE_2K23;
        // A target change on an open file remaps shaders at once, here yCh_gear to yCS_gear.
        Assert.Equal("yCS_gear", vm.Materials[0].Shader);
        Assert.True(vm.HasUnsavedChanges);

        await vm.SaveFileCommand.ExecuteAsync(null);
        var saved = new MtlFileService().ReadFile(path);
        // The saved file reads back as version 5, with the chosen target detected from its
        // contents.
        Assert.Equal((5u, GameTarget.WWE_2K23), (saved.Version, saved.DetectedGame));
        Assert.Equal("yCS_gear", saved.Materials[0].Shader);
    });
}
