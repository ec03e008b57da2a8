/*
 * Builds sample material files for the MtlSync tests and writes them through the project's own
 * services, in either layout. WriteInline uses MtlFileService.WriteFile to produce a single .mtls
 * file. WriteDual uses JmtlFileService.WriteDirectory to produce a stub plus its Materials folder.
 * File gives each slot the TOC hash 0xABCD000000000000 plus its index, so tests can name those
 * hashes exactly. Every path lies under Root, a fresh temporary folder that Dispose deletes
 * recursively.
 */
using MaterialEditor.Models;
using MaterialEditor.Services;

namespace MaterialEditor.Tests;

/// <summary>Material files for the tests, made with the project's own writers under a temporary mod.</summary>
public sealed class Samples : IDisposable
{
    /// <summary>
    /// Created once per Samples instance with a temporary-subdirectory name that starts with "mtl".
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("mtl").FullName;

    /// <summary>mod/Characters/Foo: a character folder under a mod root.</summary>
    public string CharDir => Directory.CreateDirectory(Path.Combine(Root, "mod", "Characters", "Foo")).FullName;

    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>
    /// Nine properties covering Bool, Float, Vec4 and Hash values; colorRef sets the Hash property
    /// g_mPixMsk@ref so a test can vary that reference.
    /// </summary>
    public static MtlMaterial Pbr(string name, ulong colorRef = 0x1111222233334444UL) => new()
    {
        Name = name,
        Shader = "yCh_standardPBR",
        TemplateType = "Normal",
        Flags = new MtlFlags { StandardLighting = 1 },
        Properties =
        {
            new() { Name = "microDetail", Type = MtlPropertyType.Bool, Value = 1 },
            new() { Name = "exposure", Type = MtlPropertyType.Float, Value = 1.5f },
            new() { Name = "clothSheenR", Type = MtlPropertyType.Float, Value = 1f },
            new() { Name = "clothSheenG", Type = MtlPropertyType.Float, Value = 0f },
            new() { Name = "clothSheenB", Type = MtlPropertyType.Float, Value = 1f },
            new() { Name = "glow", Type = MtlPropertyType.Vec4, Value = new[] { 0.25f, 0.5f, 0.75f, 1f } },
            new() { Name = "PbrUvScrollX", Type = MtlPropertyType.Float, Value = 0.5f },
            new() { Name = "PbrUvScrollY", Type = MtlPropertyType.Float, Value = -2f },
            new() { Name = "g_mPixMsk@ref", Type = MtlPropertyType.Hash, Value = colorRef },
        },
    };

    /// <summary>
    /// With no materials passed, the slots are Body, then Head, hashed 0xABCD000000000000 and
    /// 0xABCD000000000001. Tests pass materials by name so that version 6 and block 4 keep their
    /// defaults.
    /// </summary>
    public static MtlFile File(uint version = 6, uint block = 4, params MtlMaterial[] materials)
    {
        var f = new MtlFile { Version = version, MtlBlockVersion = block };
        f.Materials.AddRange(materials.Length > 0 ? materials : new[] { Pbr("Body"), Pbr("Head") });
        for (int i = 0; i < f.Materials.Count; i++) f.TocEntryHashes.Add(0xABCD000000000000UL + (ulong)i);
        f.SyncTocHashesToMaterials();
        return f;
    }

    /// <summary>An inline .mtls written by MtlFileService.WriteFile.</summary>
    public string WriteInline(string dir, string name = "foo.mtls", MtlFile? file = null)
    {
        var path = Path.Combine(dir, name);
        new MtlFileService().WriteFile(file ?? File(), path);
        return path;
    }

    /// <summary>A stub .mtls with its Materials/ folder of .jmtl files, written by WriteDirectory.</summary>
    public string WriteDual(string dir, string name = "foo.mtls", MtlFile? file = null)
    {
        var path = Path.Combine(dir, name);
        new JmtlFileService().WriteDirectory(file ?? File(), path);
        return path;
    }
}
