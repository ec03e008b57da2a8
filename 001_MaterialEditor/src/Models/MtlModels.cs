namespace MaterialEditor.Models;

/// <summary>
/// Flags block shared by both V5 and V6 formats.
/// </summary>
public class MtlFlags
{
    public byte AlphaBlend { get; set; }
    public byte AlphaTest { get; set; }
    public byte StandardLighting { get; set; }
    public byte VertexShaderOpt { get; set; }
    public byte Reserved3 { get; set; }
    public byte Reserved4 { get; set; }

    public MtlFlags Clone() => new()
    {
        AlphaBlend = AlphaBlend,
        AlphaTest = AlphaTest,
        StandardLighting = StandardLighting,
        VertexShaderOpt = VertexShaderOpt,
        Reserved3 = Reserved3,
        Reserved4 = Reserved4
    };
}

/// <summary>
/// A single material property with its type, name hash, original string name, and raw value.
/// Value is stored as a typed object:
///   Int   -> int
///   Float -> float
///   Bool  -> int (0 or 1)
///   Vec2  -> float[2]
///   Vec3  -> float[3]
///   Vec4  -> float[4]
///   String -> string
///   Hash  -> ulong
/// </summary>
public class MtlPropertyValue
{
    public string Name { get; set; } = string.Empty;
    public MtlPropertyType Type { get; set; }
    public object? Value { get; set; }
    public uint NameHash { get; set; }

    /// <summary>
    /// Original value loaded from file, used to track modifications.
    /// Null means no original snapshot (e.g., newly added property).
    /// </summary>
    public object? OriginalValue { get; set; }

    /// <summary>True if the current value differs from the original loaded from file.</summary>
    public bool IsModified
    {
        // String values compare by text so equal strings held as distinct objects don't count as
        // edits.
        get
        {
            // Both null counts as unchanged; a property added without a snapshot but given a value
            // reads as modified.
            if (OriginalValue == null && Value == null) return false;
            if (OriginalValue == null || Value == null) return true;
            if (Type == MtlPropertyType.String)
                return !string.Equals(OriginalValue?.ToString(), Value?.ToString());
            // Vector values are float arrays and compare by their contents.
            if (OriginalValue is float[] oa && Value is float[] va)
                return !oa.SequenceEqual(va);
            return !Equals(OriginalValue, Value);
        }
    }

    /// <summary>Display-friendly value string.</summary>
    public string DisplayValue
    {
        get
        {
            // Each branch falls back to ToString when Value isn't of the documented CLR type for
            // its Type, so a mismatched value still displays.
            return Type switch
            {
                MtlPropertyType.Bool  => Value is int b ? (b != 0 ? "1" : "0") : (Value?.ToString() ?? "0"),
                MtlPropertyType.Int   => Value?.ToString() ?? "0",
                MtlPropertyType.Float => Value is float f ? f.ToString("G") : (Value?.ToString() ?? "0"),
                MtlPropertyType.Vec2  => FormatVector(2),
                MtlPropertyType.Vec3  => FormatVector(3),
                MtlPropertyType.Vec4  => FormatVector(4),
                MtlPropertyType.String => Value?.ToString() ?? "",
                MtlPropertyType.Hash  => Value is ulong h ? $"0x{h:X16}" : (Value?.ToString() ?? "0"),
                _                     => Value?.ToString() ?? ""
            };
        }
    }

    private string FormatVector(int components)
    {
        // An array shorter than the declared component count is shown through ToString rather than
        // indexed out of range.
        if (Value is float[] arr && arr.Length >= components)
        {
            var parts = new string[components];
            for (int i = 0; i < components; i++)
                parts[i] = arr[i].ToString("G");
            return string.Join(", ", parts);
        }
        return Value?.ToString() ?? "";
    }

    public MtlPropertyValue Clone()
    {
        var clone = new MtlPropertyValue
        {
            Name = this.Name,
            Type = this.Type,
            Value = this.Value is float[] arr ? ((float[])arr.Clone()) : this.Value,
            NameHash = this.NameHash,
            OriginalValue = this.OriginalValue is float[] origArr ? ((float[])origArr.Clone()) : this.OriginalValue
        };
        return clone;
    }
}

/// <summary>
/// A single material entry within an MTLs file.
/// Contains name, shader type, template type, flags, and properties.
/// </summary>
public class MtlMaterial
{
    public string Name { get; set; } = string.Empty;
    /// <summary>TOC entry hash for this material (8-byte hash from MTLs TOC).</summary>
    public ulong TocHash { get; set; }
    public string Shader { get; set; } = string.Empty;
    public string TemplateType { get; set; } = string.Empty;
    public MtlFlags Flags { get; set; } = new();
    public List<MtlPropertyValue> Properties { get; set; } = new();
    /// <summary>
    /// Absolute path to the linked external .jmtl file, or null if not linked/found.
    /// </summary>
    public string? LinkedJmtlPath { get; set; }
    /// <summary>Unknown byte-stream fields from a loaded JMTL, preserved for round-trip re-serialization.</summary>
    public List<JmtlUnknownField> JmtlUnknownFields { get; set; } = new();

    public MtlMaterial Clone()
    {
        // TocHash is copied so a cloned file's SyncTocHashesFromMaterials writes back the same TOC
        // order.
        var clone = new MtlMaterial
        {
            Name = this.Name,
            Shader = this.Shader,
            TemplateType = this.TemplateType,
            Flags = this.Flags.Clone(),
            TocHash = this.TocHash,
            LinkedJmtlPath = this.LinkedJmtlPath,
        };
        foreach (var prop in this.Properties)
            clone.Properties.Add(prop.Clone());
        // Unknown JMTL fields are deep-copied so round-trip bytes stay separate between clones.
        foreach (var uf in this.JmtlUnknownFields)
            clone.JmtlUnknownFields.Add(uf.Clone());
        return clone;
    }
}

/// <summary>
/// Unknown/opaque byte-stream fields from a .jmtl file that are not part of the
/// MTLs material definition schema. MaterialEditor preserves them verbatim for
/// round-trip correctness but does not interpret or modify them.
/// </summary>
public class JmtlUnknownField
{
    /// <summary>Position in the serialized slot stream where this field occurred.</summary>
    public int SlotIndex { get; set; }

    /// <summary>
    /// For leaf fields: raw bytes copied verbatim from the original .jmtl.
    /// For containers: null (ChildSlots is used instead).
    /// </summary>
    public byte[]? InlineBytes { get; set; }

    /// <summary>
    /// For container fields: nested child fields captured recursively.
    /// Null for leaf fields with inline bytes.
    /// </summary>
    public List<JmtlUnknownField>? ChildSlots { get; set; }

    public JmtlUnknownField Clone() => new()
    {
        SlotIndex = this.SlotIndex,
        InlineBytes = this.InlineBytes is null ? null : (byte[])this.InlineBytes.Clone(),
        ChildSlots = this.ChildSlots?.Select(c => c.Clone()).ToList()
    };
}

/// <summary>
/// Parsed MtlMaterialResource (MTLs) file.
/// Contains a shared MTL! block pool and materials that reference it.
/// </summary>
public class MtlFile
{
    /// <summary>"MTLs" as LE uint32.</summary>
    public const uint MAGIC_MTLS = 0x734C_544D; // "MTLs" little-endian

    /// <summary>"MTL!" as LE uint32.</summary>
    public const uint MAGIC_MTL = 0x214C_544D; // "MTL!" little-endian

    /// <summary>
    /// Defaults to V6 with MTL! v4, which GameFormatInfo detects as 2K26.
    /// </summary>
    public uint Version { get; set; } = VERSION_V6;
    public const uint VERSION_V6 = 0x00000006;
    public const uint VERSION_V5 = 0x00000005;

    /// <summary>MTL! block version (4 for V6_V4, 3 for V6_V3, 1 for V6_V1).</summary>
    public uint MtlBlockVersion { get; set; } = MTL_VERSION_V4;
    public const uint MTL_VERSION_V4 = 0x00000004;
    public const uint MTL_VERSION_V3 = 0x00000003;
    public const uint MTL_VERSION_V1 = 0x00000001;

    /// <summary>
    /// Shared string table referenced by all materials.
    /// </summary>
    public byte[] GlobalStringTable { get; set; } = Array.Empty<byte>();

    public List<MtlMaterial> Materials { get; set; } = new();

    /// <summary>Path of the file this was loaded from.</summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Absolute path to the directory containing companion .jmtl files for this MTLs,
    /// or null if none.
    /// </summary>
    public string? JmtlSourceDir { get; set; }

    /// <summary>
    /// Absolute on-disk path of the reference MTLs used for cross-file material repair,
    /// or <c>null</c> if none was set.
    /// </summary>
    public string? ReferenceMtlsPath { get; set; }

    /// <summary>
    /// <c>true</c> if malformed material entries were repaired during load.
    /// </summary>
    public bool WasRepaired { get; set; }

    /// <summary>
    /// <c>true</c> if materials were re-bound to reference entries after repair.
    /// </summary>
    public bool WasRetargeted { get; set; }

    /// <summary>
    /// Material count declared in the MTL! header.
    /// </summary>
    public int DeclaredMaterialCount { get; set; } = 0;

    /// <summary>
    /// Names of declared materials that were skipped during load.
    /// </summary>
    public List<string> SkippedMaterials { get; set; } = new();

    /// <summary>
    /// Log of repair operations applied during load, in chronological order.
    /// </summary>
    public List<string> RepairLog { get; set; } = new();

    /// <summary>
    /// The detected game target based on format version and block version.
    /// </summary>
    public GameTarget DetectedGame => GameFormatInfo.DetectFromVersions(Version, MtlBlockVersion);

    /// <summary>
    /// The cloned string table is a separate array, so edits to it don't leak back.
    /// </summary>
    public MtlFile Clone()
    {
        var result = new MtlFile
        {
            Version = this.Version,
            MtlBlockVersion = this.MtlBlockVersion,
            GlobalStringTable = (byte[])this.GlobalStringTable.Clone(),
            FilePath = this.FilePath,
            JmtlSourceDir = this.JmtlSourceDir,
            ReferenceMtlsPath = this.ReferenceMtlsPath,
            WasRepaired = this.WasRepaired,
            WasRetargeted = this.WasRetargeted,
            DeclaredMaterialCount = this.DeclaredMaterialCount,
            SkippedMaterials = new List<string>(this.SkippedMaterials),
            RepairLog = new List<string>(this.RepairLog),
        };
        foreach (var mat in this.Materials)
            result.Materials.Add(mat.Clone());
        // The TOC hash list is copied on its own, so the clone keeps it even when materials and
        // TOC counts differ.
        foreach (var h in this.TocEntryHashes)
            result.TocEntryHashes.Add(h);
        return result;
    }

    /// <summary>Sync per-material TocHash from TocEntryHashes list (after load).</summary>
    public void SyncTocHashesToMaterials()
    {
        // Materials beyond the TOC length get 0; extra TOC entries are ignored.
        for (int i = 0; i < Materials.Count; i++)
            Materials[i].TocHash = i < TocEntryHashes.Count ? TocEntryHashes[i] : 0;
    }

    /// <summary>Sync TocEntryHashes from Materials (after user renumbers).</summary>
    public void SyncTocHashesFromMaterials()
    {
        // The TOC list is padded with zeros or trimmed so its length always equals the material
        // count, then overwritten in order.
        while (TocEntryHashes.Count < Materials.Count)
            TocEntryHashes.Add(0UL);
        while (TocEntryHashes.Count > Materials.Count)
            TocEntryHashes.RemoveAt(TocEntryHashes.Count - 1);
        for (int i = 0; i < Materials.Count; i++)
            TocEntryHashes[i] = Materials[i].TocHash;
    }

    /// <summary>
    /// Get a display-friendly version string.
    /// </summary>
    public string VersionDescription
    {
        get
        {
            // Labels differ from DetectedGame: V5 reads "2K21-2K23" here but detects as 2K23.
            return Version switch
            {
                5 => "MTLs V5 (2K21-2K23)",
                6 => MtlBlockVersion switch
                {
                    1 => "MTLs V6 + MTL! V1 (2K24)",
                    3 => "MTLs V6 + MTL! V3 (2K25)",
                    4 => "MTLs V6 + MTL! V4 (2K26)",
                    _ => $"MTLs V6 + MTL! V{MtlBlockVersion}"
                },
                _ => $"MTLs V{Version}"
            };
        }
    }

    /// <summary>
    /// Raw TOC entry hashes from the MTLs header (64-bit per entry).
    /// </summary>
    public List<ulong> TocEntryHashes { get; set; } = new();
}
