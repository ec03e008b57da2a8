using System.Text;
using MaterialEditor.Models;

namespace MaterialEditor.Services;

/// <summary>
/// Reader and writer of the binary material files (.mtls / .mtl). All numbers are little-endian.
/// <code>
/// u32  "MTLs"
/// u32  version                 5 (2K21-2K23) or 6 (2K24-2K26)
/// u32  name table size N
/// u8[N] name table              the material names in slot order, each NUL-terminated, then every
///                               other string (shaders, templates, property names, string values)
/// ..   zero padding to 4 bytes
/// u32  material count C
/// u64[C] TOC entry hashes
/// u16[C] offset of each material's name in the name table
/// ..   zero padding to 4 bytes
/// C x "MTL!" block:
///   u32 "MTL!"   u32 block version (1, 3 or 4 in a V6 file)   u32 kind (1 = hollow: the material
///   lives in the companion .jmtl, 0 = inline)   u32 shader name offset   u32 template name offset
///   u8[6] flags (AlphaBlend, AlphaTest, StandardLighting, VertexShaderOpt, Reserved3, Reserved4)
///   u16 0   u32 property count P   u32 0
///   P x property: u32 name hash (CRC-32 of the lower-case name)   u32 name offset
///     u8 game type   u8[3] 0   value (size by game type)
/// </code>
/// A hollow block is 36 bytes, the form WriteHollowMtls writes. A V6 file stores the game type
/// bytes of PropertyTypeConversion's v5 scheme, a V5 file those of its v1 scheme. String values are
/// stored as a name table offset.
/// </summary>
public class MtlFileService
{
    private const uint KindInline = 0;
    internal const uint KindHollow = 1;

    public MtlFile ReadFile(string filePath)
    {
        var file = Parse(File.ReadAllBytes(filePath));
        file.FilePath = filePath;
        file.JmtlSourceDir = FindCompanionDir(filePath);
        file.SyncTocHashesToMaterials();
        return file;
    }

    private static MtlFile Parse(byte[] data)
    {
        using var br = new BinaryReader(new MemoryStream(data));
        if (data.Length < 8 || br.ReadUInt32() != MtlFile.MAGIC_MTLS)
            throw new InvalidDataException("Not a material file (missing 'MTLs' magic)");
        var file = new MtlFile { Version = br.ReadUInt32() };

        int nameSize = br.ReadInt32();
        byte[] names = br.ReadBytes(nameSize);
        file.GlobalStringTable = names;
        Align(br);

        int count = br.ReadInt32();
        file.DeclaredMaterialCount = count;
        for (int i = 0; i < count; i++) file.TocEntryHashes.Add(br.ReadUInt64());
        var nameOffsets = new ushort[count];
        for (int i = 0; i < count; i++) nameOffsets[i] = br.ReadUInt16();
        Align(br);

        bool v5 = file.Version == MtlFile.VERSION_V5;
        for (int i = 0; i < count; i++)
        {
            br.ReadUInt32(); // "MTL!"
            file.MtlBlockVersion = br.ReadUInt32();
            uint kind = br.ReadUInt32();
            var mat = new MtlMaterial { Name = ReadString(names, nameOffsets[i]) };
            uint shaderOff = br.ReadUInt32(), templateOff = br.ReadUInt32();
            var f = br.ReadBytes(6);
            mat.Flags = new MtlFlags { AlphaBlend = f[0], AlphaTest = f[1], StandardLighting = f[2], VertexShaderOpt = f[3], Reserved3 = f[4], Reserved4 = f[5] };
            br.ReadUInt16();
            int propCount = br.ReadInt32();
            br.ReadUInt32();
            if (kind == KindInline)
            {
                mat.Shader = ReadString(names, shaderOff);
                mat.TemplateType = ReadString(names, templateOff);
            }
            for (int p = 0; p < propCount; p++)
                mat.Properties.Add(ReadProperty(br, names, v5));
            file.Materials.Add(mat);
        }
        return file;
    }

    private static MtlPropertyValue ReadProperty(BinaryReader br, byte[] names, bool v5)
    {
        uint hash = br.ReadUInt32();
        string name = ReadString(names, br.ReadUInt32());
        byte gameType = br.ReadByte();
        br.ReadBytes(3);
        var type = v5 ? PropertyTypeConversion.V1ToV3(gameType) : PropertyTypeConversion.V5ToV3(gameType);
        int size = v5 ? PropertyTypeConversion.GetV1ValueSize(gameType) : PropertyTypeConversion.GetV5ValueSize(gameType);
        var raw = br.ReadBytes(size);
        object value = type switch
        {
            MtlPropertyType.Hash => BitConverter.ToUInt64(raw),
            MtlPropertyType.String => ReadString(names, BitConverter.ToUInt32(raw)),
            MtlPropertyType.Float => BitConverter.ToSingle(raw),
            MtlPropertyType.Vec2 or MtlPropertyType.Vec3 or MtlPropertyType.Vec4 =>
                Enumerable.Range(0, size / 4).Select(k => BitConverter.ToSingle(raw, k * 4)).ToArray(),
            _ => BitConverter.ToInt32(raw),
        };
        return new MtlPropertyValue
        {
            Name = name, Type = type, NameHash = hash, Value = value,
            OriginalValue = value is float[] arr ? arr.Clone() : value,
        };
    }

    public void WriteFile(MtlFile file, string filePath) => File.WriteAllBytes(filePath, Build(file));

    /// <summary>
    /// Bake-mode save of an inline file: texture @refs are rebaked against the texture DB and the TOC
    /// hashes resolved against the JMTL DB and the local mod DB, as WriteDirectoryBake does for the
    /// .jmtl layout, then the file is written.
    /// </summary>
    public void WriteFileBake(MtlFile file, string filePath, JmtlHashDb jmtlDb, Dictionary<ulong, string>? localModDb,
        List<JmtlFileService.BakeDecision>? decisions, TextureHashDb? texDb)
    {
        TextureRefService.SyncMaterialRefsBakeMode(file.Materials, filePath, jmtlDb, texDb, decisions, file.JmtlSourceDir);
        file.SyncTocHashesFromMaterials();
        JmtlFileService.ResolveBakeTimeTocHashes(file, filePath, jmtlDb, localModDb, decisions);
        file.SyncTocHashesToMaterials();
        WriteFile(file, filePath);
    }

    private static byte[] Build(MtlFile file)
    {
        bool v5 = file.Version == MtlFile.VERSION_V5;
        var names = new MemoryStream();
        var nameOffsets = new List<ushort>();
        foreach (var m in file.Materials)
        {
            nameOffsets.Add((ushort)names.Position);
            names.Write(Encoding.UTF8.GetBytes(m.Name ?? ""));
            names.WriteByte(0);
        }
        var interned = new Dictionary<string, uint>(StringComparer.Ordinal);
        uint Intern(string? s)
        {
            s ??= "";
            if (!interned.TryGetValue(s, out uint off))
            {
                off = (uint)names.Position;
                names.Write(Encoding.UTF8.GetBytes(s));
                names.WriteByte(0);
                interned[s] = off;
            }
            return off;
        }

        var blocks = new MemoryStream();
        var bw = new BinaryWriter(blocks);
        foreach (var m in file.Materials)
        {
            bw.Write(MtlFile.MAGIC_MTL);
            bw.Write(file.MtlBlockVersion);
            bw.Write(KindInline);
            bw.Write(Intern(m.Shader));
            bw.Write(Intern(m.TemplateType));
            var f = m.Flags;
            bw.Write(new[] { f.AlphaBlend, f.AlphaTest, f.StandardLighting, f.VertexShaderOpt, f.Reserved3, f.Reserved4 });
            bw.Write((ushort)0);
            bw.Write(m.Properties.Count);
            bw.Write(0u);
            foreach (var p in m.Properties)
            {
                bw.Write(p.NameHash != 0 ? p.NameHash : ComputeCrc32(p.Name.ToLowerInvariant()));
                bw.Write(Intern(p.Name));
                byte gameType = v5 ? PropertyTypeConversion.V3ToV1(p.Type) : PropertyTypeConversion.V3ToV5(p.Type);
                bw.Write(gameType);
                bw.Write(new byte[3]);
                int size = v5 ? PropertyTypeConversion.GetV1ValueSize(gameType) : PropertyTypeConversion.GetV5ValueSize(gameType);
                WriteValue(bw, p, size, Intern);
            }
        }

        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        byte[] table = names.ToArray();
        JmtlFileService.WriteMtlsHeader(w, file.Version, table, nameOffsets, file);
        w.Write(blocks.ToArray());
        file.GlobalStringTable = table;
        return ms.ToArray();
    }

    private static void WriteValue(BinaryWriter bw, MtlPropertyValue p, int size, Func<string?, uint> intern)
    {
        var buf = new byte[size];
        switch (p.Type)
        {
            case MtlPropertyType.Hash:
                BitConverter.TryWriteBytes(buf, p.Value is ulong u ? u : Convert.ToUInt64(p.Value ?? 0UL));
                break;
            case MtlPropertyType.String:
                BitConverter.TryWriteBytes(buf, intern(p.Value?.ToString()));
                break;
            case MtlPropertyType.Float:
                BitConverter.TryWriteBytes(buf, p.Value is float fv ? fv : Convert.ToSingle(p.Value ?? 0f));
                break;
            case MtlPropertyType.Vec2 or MtlPropertyType.Vec3 or MtlPropertyType.Vec4:
                var arr = p.Value as float[] ?? Array.Empty<float>();
                for (int k = 0; k < size / 4 && k < arr.Length; k++)
                    BitConverter.TryWriteBytes(buf.AsSpan(k * 4), arr[k]);
                break;
            default:
                int iv = p.Value switch { int i => i, bool b => b ? 1 : 0, byte by => by, float fl => fl != 0 ? 1 : 0, null => 0, var o => Convert.ToInt32(o) };
                BitConverter.TryWriteBytes(buf, iv);
                break;
        }
        bw.Write(buf);
    }

    private static void Align(BinaryReader br)
    {
        while (br.BaseStream.Position % 4 != 0) br.ReadByte();
    }

    private static string ReadString(byte[] table, uint offset)
    {
        if (offset >= table.Length) return "";
        int end = Array.IndexOf(table, (byte)0, (int)offset);
        if (end < 0) end = table.Length;
        return Encoding.UTF8.GetString(table, (int)offset, end - (int)offset);
    }

    /// <summary>
    /// The companion folder of .jmtl files beside the file: "Materials" when it holds any, else the
    /// first other "Materials*" folder that does.
    /// </summary>
    private static string? FindCompanionDir(string filePath)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (dir == null || !Directory.Exists(dir)) return null;
        return Directory.EnumerateDirectories(dir, "Materials*")
            .Where(d => Directory.EnumerateFiles(d, "*.jmtl").Any())
            .OrderBy(d => Path.GetFileName(d).Equals("Materials", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(d => d, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>CRC-32 (IEEE) of the string's UTF-8 bytes: the property name hash.</summary>
    public static uint ComputeCrc32(string text)
    {
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in Encoding.UTF8.GetBytes(text))
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }
}
