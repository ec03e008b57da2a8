/*
 * Drives MainWindowViewModel's tool commands the way the window does, inside GuiSession.Run. Each
 * dialog event the view model raises is answered with paths prepared by EditorFiles instead of
 * user input. Each test makes its own temporary files, removed in Dispose, and checks the files,
 * database or view-model state the command left. The Gui collection shares one GuiSession, whose
 * WorkDir is where the shader database file is expected.
 */
using System.Text;
using MaterialEditor.Models;
using MaterialEditor.Services;
using MaterialEditor.ViewModels;
using MaterialEditor.Views;
using Xunit;

namespace MaterialEditor.Gui.Tests;

/// <summary>The shader database, model-slot import and tool jobs, through MainWindowViewModel as the window joins it.</summary>
[Collection("Gui")]
public class EditorToolsTests(GuiSession gui) : IDisposable
{
    private readonly EditorFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public Task ScanFileAndFolder_FillTheDatabaseAndThePalette() => gui.Run(async () =>
    {
        string scanDir = _files.Dir("scan");
        string one = _files.Inline(scanDir, "one.mtls", "Body");
        var file = new MtlFileService().ReadFile(one);
        // The file is rewritten with a shader that no other file uses, so finding its palette
        // proves the scan read this very file.
        file.Materials[0].Shader = "yCh_scanOnly";
        new MtlFileService().WriteFile(file, one);
        var vm = new MainWindowViewModel();
        vm.OpenMtlForScanRequested += () => gui.File(one);
        await vm.ScanFileCommand.ExecuteAsync(null);

        Assert.Contains(vm.DbService.GetPropertyPalette("yCh_scanOnly", "Normal"), p => p.Name == "exposure");
        Assert.True(File.Exists(Path.Combine(gui.WorkDir, "shader_database.json.gz")));

        _files.Inline(_files.Dir("scan", "sub"), "two.mtls", "Arm");
        vm.OpenFolderForScanRequested += () => Task.FromResult<string?>(scanDir);
        await vm.ScanFolderCommand.ExecuteAsync(null);
        // one.mtls now holds only yCh_scanOnly, so yCh_gear can come only from sub/two.mtls. The
        // folder scan must therefore descend into sub folders and save its result, so that a new
        // service can load it.
        var reloaded = new ShaderDatabaseService(new MtlFileService());
        Assert.True(reloaded.LoadDatabase());
        Assert.NotNull(reloaded.Database.GetSchema("yCh_gear", "Normal"));
    });

    [Fact]
    public Task CompileShaderParams_WritesTheJsonFile() => gui.Run(async () =>
    {
        string dir = _files.Dir("compile");
        _files.Inline(dir);
        string output = Path.Combine(_files.Root, "params.json");
        File.WriteAllText(output, "");
        var vm = new MainWindowViewModel();
        vm.OpenFolderForScanRequested += () => Task.FromResult<string?>(dir);
        vm.SaveJsonFileRequested += name => gui.File(output);

        await vm.CompileShaderParamsCommand.ExecuteAsync(null);
        var json = File.ReadAllText(output);
        Assert.Contains("yCh_gear", json);
        Assert.Contains("exposure", json);
    });

    private string Model(params string[] names)
    {
        // Builds fake model bytes: a 4-byte lead-in, then each name as a zero-ended ASCII string
        // followed by three bytes. The import is expected to pick out these names as slots.
        var bytes = new List<byte> { 0x01, 0xFF, 0x00, 0x7F };
        foreach (var n in names) { bytes.AddRange(Encoding.ASCII.GetBytes(n)); bytes.Add(0); bytes.AddRange(new byte[] { 0x90, 0x12, 0x00 }); }
        string path = Path.Combine(_files.Root, "body.mdl");
        File.WriteAllBytes(path, bytes.ToArray());
        return path;
    }

    [Fact]
    public Task ImportModelSlots_AddsTheMissingOnesOrGeneratesANewFile() => gui.Run(async () =>
    {
        var vm = new MainWindowViewModel();
        await vm.LoadFileFromPathAsync(_files.Inline(_files.Root));
        // Body appears twice, so the model has 3 distinct slots. The file already holds Body and
        // Head, leaving 1 new slot, L_Eye. This gives the (2, 3, 1) that the mode prompt receives.
        string mdl = Model("Body", "Head", "L_Eye", "Body");
        var mode = MdlImportMode.AddToExisting;
        (int, int, int)? counts = null;
        vm.ImportMdlModeRequested += (file, current, mdlName, mdlSlots, newSlots) => { counts = (current, mdlSlots, newSlots); return Task.FromResult(mode); };
        vm.ImportMdlRequested += () => gui.File(mdl);

        await vm.ImportMdlCommand.ExecuteAsync(null);
        Assert.Equal((2, 3, 1), counts);
        Assert.Equal(new[] { "Body", "Head", "L_Eye" }, vm.Materials.Select(m => m.Name));
        Assert.False(string.IsNullOrEmpty(vm.Materials[2].Shader));

        // The handler reads mode when it runs, so changing mode switches the answer for the next
        // import.
        mode = MdlImportMode.GenerateNew;
        // GenerateNew replaces the list with the model's slots. Saving then goes to the chosen new
        // file, and foo.mtls keeps its 2 materials.
        await vm.ImportMeshesFromMdlPathAsync(Model("Torso", "Legs"));
        Assert.Equal(new[] { "Torso", "Legs" }, vm.Materials.Select(m => m.Name));
        string generated = Path.Combine(_files.Root, "generated.mtls");
        File.WriteAllBytes(generated, Array.Empty<byte>());
        vm.SaveFileRequested += name => gui.File(generated);
        await vm.SaveFileCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "Torso", "Legs" }, new MtlFileService().ReadFile(generated).Materials.Select(m => m.Name));
        Assert.Equal(2, new MtlFileService().ReadFile(Path.Combine(_files.Root, "foo.mtls")).Materials.Count);

        mode = MdlImportMode.Cancel;
        await vm.ImportMeshesFromMdlPathAsync(Model("Cape"));
        // Cancel leaves the Torso and Legs list untouched.
        Assert.Equal(2, vm.Materials.Count);
    });

    [Fact]
    public Task AuditFile_ShowsTheRefAudit() => gui.Run(async () =>
    {
        var vm = new MainWindowViewModel();
        await vm.LoadFileFromPathAsync(_files.Inline(_files.CharDir));
        string? shown = null;
        vm.ShowMessageRequested += (_, text) => { shown = text; return Task.CompletedTask; };

        await vm.AuditFileCommand.ExecuteAsync(null);
        // Both default materials carry a colorMap@ref, and CharDir holds no textures, so the audit
        // counts 2 refs without a local match.
        Assert.StartsWith("Audit: 2 no local match", shown);
        Assert.Contains("colorMap@ref", shown);
    });

    [Fact]
    public Task BuildTdbAndTextureHashDb_FromAFolderOfDds() => gui.Run(async () =>
    {
        string textures = _files.Dir("mod", "Characters", "Foo", "Textures");
        // skin_d is written as DX10 with a DXGI format, which the test expects to be reported as
        // BC7 sRGB. skin_n is plain DXT1.
        _files.Dds(textures, "skin_d.dds", dxgi: 99);
        _files.Dds(textures, "skin_n.dds");
        var vm = new MainWindowViewModel();
        vm.OpenFolderForScanRequested += () => Task.FromResult<string?>(textures);
        string tdbPath = Path.Combine(_files.Root, "textures.tdb");
        string dbPath = Path.Combine(_files.Root, "texdb.txt");
        string next = tdbPath;
        // next decides which path the save dialog returns, so the same handler serves first the
        // TDB and then the hash database.
        vm.SaveFileRequested += name => { File.WriteAllText(next, ""); return gui.File(next); };

        await vm.BuildTdbCommand.ExecuteAsync(null);
        var tdb = new TdbFileService().ReadFile(tdbPath);
        Assert.Equal(2, tdb.Entries.Count);
        // The entry is looked up by the hash TextureRefService computes from the path below the
        // mod folder, with .tex in place of .dds.
        var skin = tdb.Entries.Single(e => e.AssetGuid == TextureRefService.ComputeFnv1aLower("Characters/Foo/Textures/skin_d.tex"));
        Assert.Equal(("BC7", "sRGB"), (skin.FormatName, skin.ColorSpaceName));

        next = dbPath;
        // The second handler is added beside the first. A multicast delegate returns its last
        // handler's result, so the command receives the mod folder.
        vm.OpenFolderForScanRequested += () => Task.FromResult<string?>(Path.Combine(_files.Root, "mod"));
        await vm.BuildTextureHashDbCommand.ExecuteAsync(null);
        var db = TextureHashDb.LoadFromFile(dbPath);
        Assert.Equal(2, db.Count);
        Assert.Equal("Characters/Foo/Textures/skin_n.tex", db.GetPath(db.Lookup("skin_n")));
    });

    [Fact]
    public Task LoadTemplatesJson_AddsOnePresetPerTemplate() => gui.Run(async () =>
    {
        string json = Path.Combine(_files.Root, "templates.json");
        // 3000000000 does not fit in an int, so the loader has to read uint values in that range
        // to keep g_mask.
        File.WriteAllText(json, """
            [ { "shader": "yCh_gear", "type": "Normal", "template": "ShinyGear", "flag0": 1, "properties": { "exposure": { "float": 2.0 }, "g_mask": { "uint": 3000000000 } } },
              { "shader": "yCh_skin", "type": "Normal", "template": "PaleSkin", "properties": { "g_specIntensity": { "float": 0.5 } } } ]
            """);
        var vm = new MainWindowViewModel();
        vm.OpenFileRequested += () => gui.File(json);

        await vm.LoadTemplatesCommand.ExecuteAsync(null);
        Assert.Contains(vm.DbService.Database.Presets.Values, p => p.Name == "ShinyGear" && p.Properties.ContainsKey("exposure") && p.Properties.ContainsKey("g_mask"));
        Assert.Contains(vm.DbService.Database.Presets.Values, p => p.Name == "PaleSkin" && p.Shader == "yCh_skin");
        // The status message counts the templates loaded, which is 2 here.
        Assert.Equal("Loaded 2 templates into the shader database", vm.StatusMessage);
    });
}
