/*
 * Tests the editor's file and lookup services without any UI. It covers the .mtls write and read
 * across format versions, and hollow .mtls files with a Materials folder of .jmtl companions. It
 * also covers .jmtl building and parsing, the tab-separated hash databases, texture path hashing
 * and ref syncing, shader remapping between game targets, and shader database save and load. Each
 * test builds its inputs through a Samples instance that is disposed after it. Results are checked
 * by reading files back or by comparing against hashes from the same service helpers.
 */
using System.Text.Json;
using MaterialEditor.Models;
using MaterialEditor.Services;
using Xunit;

namespace MaterialEditor.Tests;

public class MaterialCoreTests : IDisposable
{
    private readonly Samples _s = new();

    public void Dispose() => _s.Dispose();

    /// <summary>
    /// Each row pairs a file version with an MTL block version. The file is written, read, written
    /// again and compared byte for byte, so any field the reader drops or the writer changes fails
    /// the last assertion.
    /// </summary>
    [Theory]
    [InlineData(5u, 0u)]
    [InlineData(6u, 1u)]
    [InlineData(6u, 3u)]
    [InlineData(6u, 4u)]
    public void MtlsWriteRead_RoundTripsEveryVersionByteForByte(uint version, uint block)
    {
        var file = Samples.File(version, block);
        // A string property and a set AlphaTest flag are added, so those encodings are part of the
        // round trip too.
        file.Materials[0].Properties.Add(new() { Name = "note", Type = MtlPropertyType.String, Value = "hello" });
        file.Materials[0].Flags.AlphaTest = 1;
        string path = _s.WriteInline(_s.Root, file: file);

        var svc = new MtlFileService();
        var back = svc.ReadFile(path);
        Assert.Equal(version, back.Version);
        Assert.Equal(block, back.MtlBlockVersion);
        Assert.Equal(new[] { "Body", "Head" }, back.Materials.Select(m => m.Name));
        Assert.Equal(0xABCD000000000001UL, back.Materials[1].TocHash);
        var body = back.Materials[0];
        Assert.Equal(("yCh_standardPBR", "Normal"), (body.Shader, body.TemplateType));
        Assert.Equal(1, body.Flags.AlphaTest);
        Assert.Equal(1.5f, body.Properties.Single(p => p.Name == "exposure").Value);
        Assert.Equal(0x1111222233334444UL, body.Properties.Single(p => p.Name == "g_mPixMsk@ref").Value);
        Assert.Equal("hello", body.Properties.Single(p => p.Name == "note").Value);
        Assert.Equal(new[] { 0.25f, 0.5f, 0.75f, 1f }, body.Properties.Single(p => p.Name == "glow").Value);
        // The name hash read back is the CRC32 of the property name.
        Assert.Equal(MtlFileService.ComputeCrc32("exposure"), body.Properties.Single(p => p.Name == "exposure").NameHash);
        // An inline file has no companion folder, so JmtlSourceDir stays null.
        Assert.Null(back.JmtlSourceDir);

        string again = Path.Combine(_s.Root, "again.mtls");
        svc.WriteFile(back, again);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(again));
    }

    [Fact]
    public void WriteDirectory_HollowMtlsReadsBackWithCompanionFolder()
    {
        string path = _s.WriteDual(_s.CharDir);
        Assert.True(File.Exists(Path.Combine(_s.CharDir, "Materials", "Body.jmtl")));

        var back = new MtlFileService().ReadFile(path);
        Assert.Equal(Path.Combine(_s.CharDir, "Materials"), back.JmtlSourceDir);
        Assert.Equal(new[] { "Body", "Head" }, back.Materials.Select(m => m.Name));
        Assert.All(back.Materials, m => Assert.Empty(m.Shader));

        // The merge takes its shader, properties and TocHash from the companion files in
        // JmtlSourceDir.
        var merged = new JmtlFileService().MergeJmtlIntoMtls(back, back.JmtlSourceDir!);
        Assert.Equal("yCh_standardPBR", merged.Materials[0].Shader);
        Assert.Equal(1.5f, merged.Materials[0].Properties.Single(p => p.Name == "exposure").Value);
        Assert.Equal(0xABCD000000000000UL, merged.Materials[0].TocHash);

        // Saved again with its Materials section under Characters/, each slot whose .jmtl is on disk
        // gets the hash of its game path.
        new JmtlFileService().WriteDirectory(merged, path);
        // Entry 0 holds the FNV of Body's forward-slash game path, derived from where the file
        // sits under Characters.
        Assert.Equal(TextureRefService.ComputeFnv1aLower("Characters/Foo/Materials/Body.jmtl"),
            new MtlFileService().ReadFile(path).TocEntryHashes[0]);

        // Reading the folder alone yields the materials in the same order the .mtls lists them.
        var folder = new JmtlFileService().ReadJmtlFolder(back.JmtlSourceDir!);
        Assert.Equal(new[] { "Body", "Head" }, folder.Materials.Select(m => m.Name));
    }

    /// <summary>
    /// Three materials with different shaders and templates and Int, Hash, Float and Bool values,
    /// each sent through BuildJmtl and parsed back by the theory below.
    /// </summary>
    public static TheoryData<MtlMaterial> JmtlMaterials() => new()
    {
        Samples.Pbr("Body"),
        new MtlMaterial
        {
            Name = "Hair", Shader = "yCh_hair", TemplateType = "NewHair_ColorChanging",
            Properties =
            {
                new() { Name = "hairType", Type = MtlPropertyType.Int, Value = 1 },
                new() { Name = "flowMap@ref", Type = MtlPropertyType.Hash, Value = 0x0102030405060708UL },
                new() { Name = "g_shineBoost", Type = MtlPropertyType.Float, Value = 3f },
                new() { Name = "g_hairNoise", Type = MtlPropertyType.Float, Value = 0.75f },
                new() { Name = "g_noiseUScale", Type = MtlPropertyType.Float, Value = 2f },
                new() { Name = "g_noiseVScale", Type = MtlPropertyType.Float, Value = 4f },
            },
        },
        new MtlMaterial
        {
            Name = "Holo", Shader = "yCh_hologram", TemplateType = "MultiScroll",
            Properties =
            {
                new() { Name = "t_Hologram", Type = MtlPropertyType.Bool, Value = 1 },
                new() { Name = "g_fTileU2", Type = MtlPropertyType.Float, Value = 3f },
                new() { Name = "g_fTileV2", Type = MtlPropertyType.Float, Value = 5f },
                new() { Name = "g_fExposure", Type = MtlPropertyType.Float, Value = 2f },
            },
        },
    };

    [Theory]
    [MemberData(nameof(JmtlMaterials))]
    public void BuildJmtlThenParse_GivesBackTheMaterial(MtlMaterial source)
    {
        var svc = new JmtlFileService();
        string path = Path.Combine(_s.Root, source.Name + ".jmtl");
        File.WriteAllBytes(path, svc.BuildJmtl(source));

        // Only the shader, the template and the value of each source property are compared. Any
        // extra properties the parser returns are not checked.
        var back = svc.ReadFile(path);
        Assert.Equal(source.Shader, back.Shader);
        Assert.Equal(source.TemplateType, back.TemplateType);
        foreach (var p in source.Properties)
            Assert.Equal(p.Value, back.Properties.Single(b => b.Name == p.Name).Value);
    }

    [Fact]
    public void BuildJmtl_WritesValuesHeldAsJsonElementsOrSignedHashes()
    {
        // Preset and template values can reach the writer as JSON elements, and a hash as a signed long.
        var svc = new JmtlFileService();
        var hair = new MtlMaterial
        {
            Name = "Hair", Shader = "yCh_hair", TemplateType = "NewHair_ColorChanging",
            Properties =
            {
                new() { Name = "hairType", Type = MtlPropertyType.Int, Value = JsonSerializer.SerializeToElement(2) },
                new() { Name = "flowMap@ref", Type = MtlPropertyType.Hash, Value = -2L },
                new() { Name = "g_mPixMsk@ref", Type = MtlPropertyType.Hash, Value = JsonSerializer.SerializeToElement(0x0102030405060708UL) },
                new() { Name = "g_rootColor", Type = MtlPropertyType.Vec3, Value = JsonSerializer.SerializeToElement(new[] { 1f, 0f, 1f }) },
            },
        };
        var pbr = Samples.Pbr("Body");
        pbr.Properties.Single(p => p.Name == "glow").Value = JsonSerializer.SerializeToElement(new[] { 0.25f, 0.5f, 0.75f, 1f });

        string hairPath = Path.Combine(_s.Root, "Hair.jmtl"), pbrPath = Path.Combine(_s.Root, "Body.jmtl");
        File.WriteAllBytes(hairPath, svc.BuildJmtl(hair));
        File.WriteAllBytes(pbrPath, svc.BuildJmtl(pbr));

        // Values come back as plain numbers: the JSON element 2 reads as int 2, and the signed -2L
        // comes back as the unsigned hash with the same bits, 0xFFFFFFFFFFFFFFFE.
        var back = svc.ReadFile(hairPath).Properties.ToDictionary(p => p.Name, p => p.Value);
        Assert.Equal(2, back["hairType"]);
        Assert.Equal(0xFFFFFFFFFFFFFFFEUL, back["flowMap@ref"]);
        Assert.Equal(0x0102030405060708UL, back["g_mPixMsk@ref"]);
        // A Vec3 written to this hair shader reads back as three Float properties with R, G and B
        // suffixes. The PBR Vec4 glow, by contrast, stays a single array.
        Assert.Equal(new object[] { 1f, 0f, 1f }, new[] { back["g_rootColorR"], back["g_rootColorG"], back["g_rootColorB"] });
        Assert.Equal(new[] { 0.25f, 0.5f, 0.75f, 1f }, svc.ReadFile(pbrPath).Properties.Single(p => p.Name == "glow").Value);
    }

    [Fact]
    public void HashDbs_LoadGoodLinesAndSkipBadOnes()
    {
        string tex = Path.Combine(_s.Root, "tex.tsv");
        File.WriteAllLines(tex, new[] { "# header", "Skin_D\t00000000DEADBEEF\tCharacters/Foo/Textures/skin_d.tex", "broken\tnothex", "zero\t0", "nrm\t0000000000000042" });
        // Of five lines, only the Skin_D and nrm lines load. The comment, the non-hex line and the
        // zero-hash line are not counted.
        var texDb = TextureHashDb.LoadFromFile(tex);
        Assert.Equal(2, texDb.Count);
        // Lookup by lower-case skin_d finds the entry stored as Skin_D.
        Assert.Equal(0xDEADBEEFUL, texDb.Lookup("skin_d"));
        Assert.Equal("Characters/Foo/Textures/skin_d.tex", texDb.GetPath(0xDEADBEEF));
        // nrm has no path column, so its known hash resolves to an empty string.
        Assert.Equal("", texDb.GetPath(0x42));

        string jm = Path.Combine(_s.Root, "jmtl.tsv");
        File.WriteAllLines(jm, new[] { "0x00000000000000AA\tCharacters/Foo/Materials/Body.jmtl", "xyz\tbad", "", "00000000000000BB" });
        // The 0x prefix is accepted, and a hash with no path still counts. The bad and empty lines
        // are skipped, giving 2.
        var jmDb = JmtlHashDb.LoadFromFile(jm);
        Assert.Equal(2, jmDb.Count);
        Assert.Equal("Characters/Foo/Materials/Body.jmtl", jmDb.ResolvePath(0xAA));
        // An unknown hash resolves to null here, unlike the texture database's empty string for a
        // known hash without a path.
        Assert.Null(jmDb.ResolvePath(0xCC));
    }

    [Fact]
    public void ReadFile_WrongMagic_ThrowsInvalidData()
    {
        string bad = Path.Combine(_s.Root, "bad.mtls");
        File.WriteAllBytes(bad, "NOPE\u0006\0\0\0"u8.ToArray());
        // A wrong leading magic must throw InvalidDataException, not return a partial file.
        Assert.Throws<InvalidDataException>(() => new MtlFileService().ReadFile(bad));
    }

    [Fact]
    public void TextureRefs_ModRootCharacterPathAndGamePathHash()
    {
        string tex = Path.Combine(_s.CharDir, "Textures", "skin_d.dds");
        // The mod root is the folder above Characters; a file outside any Characters tree gives
        // null.
        Assert.Equal(Path.Combine(_s.Root, "mod"), TextureRefService.AutoDetectModRoot(tex));
        Assert.True(TextureRefService.IsCharacterPath(tex));
        Assert.False(TextureRefService.IsCharacterPath(Path.Combine(_s.Root, "mod", "Arena", "a.mtls")));
        Assert.Null(TextureRefService.AutoDetectModRoot(Path.Combine(_s.Root, "loose.mtls")));

        var (gamePath, hash) = TextureRefService.ComputeHashWithRoot(tex, Path.Combine(_s.Root, "mod"));
        Assert.Equal("Characters/Foo/Textures/skin_d.tex", gamePath);
        // The hash ignores letter case: the mixed-case path hashes the same as the stored game
        // path.
        Assert.Equal(TextureRefService.ComputeFnv1aLower("characters/foo/textures/SKIN_D.TEX"), hash);
        // A root that does not contain the file gives an empty path and a zero hash.
        Assert.Equal(("", 0UL), TextureRefService.ComputeHashWithRoot(tex, Path.Combine(_s.Root, "other")));
    }

    [Fact]
    public void SyncMaterialRefs_RepointsVanillaRefToTheModsTexture()
    {
        Directory.CreateDirectory(Path.Combine(_s.CharDir, "Textures"));
        File.WriteAllBytes(Path.Combine(_s.CharDir, "Textures", "skin_d.dds"), new byte[16]);
        var texDb = new TextureHashDb();
        texDb.Add("skin_d", 0x5555UL, "Characters/Vanilla/Textures/skin_d.tex");
        texDb.Add("other", 0x6666UL, "Characters/Vanilla/Textures/other.tex");
        var mats = new List<MtlMaterial> { Samples.Pbr("Body", 0x5555UL), Samples.Pbr("Head", 0x6666UL) };

        // Body's ref 0x5555 maps to the name skin_d, and that texture exists in the mod's Textures
        // folder, so it is repointed. Head's other has no file there and keeps 0x6666, so the
        // count is 1.
        int changed = TextureRefService.SyncMaterialRefs(mats, Path.Combine(_s.CharDir, "foo.mtls"), texDb);
        Assert.Equal(1, changed);
        Assert.Equal(TextureRefService.ComputeFnv1aLower("Characters/Foo/Textures/skin_d.tex"), mats[0].Properties.Last().Value);
        Assert.Equal(0x6666UL, mats[1].Properties.Last().Value);
    }

    [Fact]
    public void Conversion2K26_RemapsUnknownShadersAndBodyPartSlots()
    {
        // A null result means no remap is needed. Otherwise the pair gives the new shader and
        // template, as in the case fix for teeth and the new hair template.
        Assert.Null(ConversionService.Get2K26ShaderRemap("yCh_standardPBR", "Normal"));
        Assert.Equal(("yCh_Teeth", "Normal"), ConversionService.Get2K26ShaderRemap("yCh_teeth", "Normal"));
        Assert.Equal(("yCh_hair", "NewHair_ColorChanging"), ConversionService.Get2K26ShaderRemap("yCh_hair", "Final_WDF"));
        Assert.Equal(("yCh_gear", "Normal"), ConversionService.Get2K26ShaderRemap("yCS_custom", "Whatever"));
        Assert.Equal(("yCh_eye", "Eyelash"), ConversionService.Get2K26SlotRemap("L_Eyelash_01"));
        Assert.Null(ConversionService.Get2K26SlotRemap("Body"));

        var (shader, type) = ShaderMapping.MapShaderAndType("yCS_gear", "Normal", GameTarget.WWE_2K23, GameTarget.WWE_2K26, "L_Eyelash");
        // The slot name L_Eyelash decides the result, overriding the mapping of yCS_gear itself.
        Assert.Equal(("yCh_eye", "Eyelash"), (shader, type));
        // A V5 target keeps V5 names: no caruncle split and no V6 template.
        Assert.Equal(("yCS_head", "Caruncle"), ShaderMapping.MapShaderAndType("yCh_head", "Caruncle", GameTarget.WWE_2K26, GameTarget.WWE_2K23));
        // A move between two V5 targets leaves both shader and template unchanged.
        Assert.Equal(("yCS_hair", "Final"), ShaderMapping.MapShaderAndType("yCS_hair", "Final", GameTarget.WWE_2K22, GameTarget.WWE_2K23));
    }

    [Fact]
    public void ShaderDatabase_ScanKeepsCommonalityAndSlotShadersThroughSaveAndLoad()
    {
        var head = Samples.Pbr("Head");
        // Head loses exposure, so among the two standardPBR materials exposure is seen once while
        // glow is seen twice.
        head.Properties.RemoveAll(p => p.Name == "exposure");
        var strand = new MtlMaterial { Name = "HairStrand", Properties = { new() { Name = "g_fAlpha", Type = MtlPropertyType.Float, Value = 1f } } };
        string mtls = _s.WriteInline(_s.Root, file: Samples.File(6, 4, Samples.Pbr("Body"), head, strand));
        var db = new ShaderDatabaseService(new MtlFileService());
        db.ScanFile(mtls);
        string dbPath = Path.Combine(_s.Root, "db.json");
        db.SaveDatabase(dbPath);

        var loaded = new ShaderDatabaseService(new MtlFileService());
        Assert.True(loaded.LoadDatabase(dbPath));
        // exposure was seen on one of the two PBR materials: not common, and still not after loading.
        Assert.False(loaded.GetPropertyPalette("yCh_standardPBR", "Normal").Single(p => p.Name == "exposure").IsCommon);
        Assert.True(loaded.GetPropertyPalette("yCh_standardPBR", "Normal").Single(p => p.Name == "glow").IsCommon);
        // The shaderless strand taught no slot mapping.
        Assert.Equal("yCh_hair", loaded.SuggestShaderForSlot("HairBun").Shader);
        // A SampleCount of 0 must survive a JSON round trip as 0 and not be replaced by a default.
        var noSamples = JsonSerializer.Deserialize<PropertyDefault>(JsonSerializer.Serialize(new PropertyDefault { SampleCount = 0 }));
        Assert.Equal(0, noSamples!.SampleCount);
    }
}
