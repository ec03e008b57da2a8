/*
 * Builds test inputs in a temporary folder that Dispose deletes: material files written by
 * MtlFileService (one file) or JmtlFileService (a directory), and minimal DDS textures. The
 * material files hold Gear materials, named as asked or Body and Head by default. Every Gear
 * material carries the same shader, template, exposure float, colorMap string and colorMap@ref
 * hash, which the tests then look for.
 */
using MaterialEditor.Models;
using MaterialEditor.Services;

namespace MaterialEditor.Gui.Tests;

/// <summary>Material files, textures and model files for the tests, made with the project's own writers under a temporary mod.</summary>
public sealed class EditorFiles : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("editorfiles").FullName;

    /// <summary>
    /// Creates the folder and its parents under Root on each call and returns its full path, so
    /// callers never create folders first.
    /// </summary>
    public string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine(new[] { Root }.Concat(parts).ToArray())).FullName;

    /// <summary>mod/Characters/Foo</summary>
    public string CharDir => Dir("mod", "Characters", "Foo");

    public void Dispose() => Directory.Delete(Root, true);

    public static MtlMaterial Gear(string name) => new()
    {
        Name = name,
        Shader = "yCh_gear",
        TemplateType = "Normal",
        Flags = new MtlFlags { StandardLighting = 1 },
        Properties =
        {
            new() { Name = "exposure", Type = MtlPropertyType.Float, Value = 1.5f },
            new() { Name = "colorMap", Type = MtlPropertyType.String, Value = "old_d" },
            new() { Name = "colorMap@ref", Type = MtlPropertyType.Hash, Value = 0x1111UL },
        },
    };

    private static MtlFile File(params string[] names)
    {
        var f = new MtlFile();
        foreach (var n in names.Length > 0 ? names : new[] { "Body", "Head" })
        {
            f.Materials.Add(Gear(n));
            // Adds one placeholder TOC hash per material, so the TOC list has as many entries as
            // Materials before SyncTocHashesToMaterials runs.
            f.TocEntryHashes.Add(0);
        }
        f.SyncTocHashesToMaterials();
        return f;
    }

    public string Inline(string dir, string name = "foo.mtls", params string[] materials)
    {
        var path = Path.Combine(dir, name);
        new MtlFileService().WriteFile(File(materials), path);
        return path;
    }

    public string Dual(string dir, string name = "foo.mtls")
    {
        var path = Path.Combine(dir, name);
        new JmtlFileService().WriteDirectory(File(), path);
        return path;
    }

    /// <summary>A 4x4 DXT1 .dds with a valid header, or a DX10 one of the given DXGI format.</summary>
    public string Dds(string dir, string name, uint dxgi = 0)
    {
        // Follows the DDS layout: a 4-byte magic, the 124-byte header, then the 20-byte DX10
        // extension, whose first field is the DXGI format. For a DXT1 file, those 20 bytes stay
        // zero.
        var data = new byte[128 + 20 + 16];
        BitConverter.TryWriteBytes(data.AsSpan(0), 0x20534444u);
        BitConverter.TryWriteBytes(data.AsSpan(4), 124u);
        BitConverter.TryWriteBytes(data.AsSpan(12), 4u);
        BitConverter.TryWriteBytes(data.AsSpan(16), 4u);
        BitConverter.TryWriteBytes(data.AsSpan(28), 1u);
        BitConverter.TryWriteBytes(data.AsSpan(76), 32u);
        // The header's FourCC is DXT1 when no DXGI format is given, and DX10 otherwise, which
        // tells a reader to take the format from the extension.
        BitConverter.TryWriteBytes(data.AsSpan(84), dxgi == 0 ? 0x31545844u : 0x30315844u);
        BitConverter.TryWriteBytes(data.AsSpan(128), dxgi);
        var path = Path.Combine(dir, name);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }
}
