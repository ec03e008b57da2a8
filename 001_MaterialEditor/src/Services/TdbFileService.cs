using MaterialEditor.Models;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MaterialEditor.Services
{
    /// <summary>
    /// Service for reading and writing TdbList files (.tdb).
    ///
    /// TDB file format:
    /// - Header (16 bytes): TMagic ("T_DB" as LE u32 = 0x42_44_5F_54) + Version (u32) + Count (u32) + EntrySize (u32)
    /// - Entries: fixed-size entries sorted by AssetGuid for binary search
    ///
    /// Entry layout v6 (56 bytes):
    ///   [0-7]   AssetGuid     - FNV-1a 64 of the lower-cased asset path.
    ///   [8-9]   TexMagic      - 0x020D (525) for 2K25, 0x020E (526) for 2K26.
    ///   [10-11] Height        - Base texture height in pixels.
    ///   [12-15] Width         - Base texture width in pixels.
    ///   [16-23] TexGuid       - FNV-1a 64 of the texture file content.
    ///   [24-31] Reserved      - Must be zero.
    ///   [32-35] Decompressed  - Total mip chain byte size.
    ///   [36-39] BcFormatHash  - CRC32C of the format string (e.g. bc1 = 0x7FD9C297).
    ///   [40]    ColorSpace    - 3 (Linear) or 5 (sRGB). Others unknown.
    ///   [41]    MipCount      - Number of mip levels.
    ///   [42-43] Reserved      - Must be zero.
    ///   [44-47] CompressionLv - 1/2/3.
    ///   [48-55] TailHash      - Equals AssetGuid in every record. Unknown purpose.
    /// </summary>
    public class TdbFileService
    {
        // CRC32C hashes for DXGI format mapping.
        // DxgiToBC maps DXGI_FORMAT codes to BC format names (TdbFileService.ComputeCrc32C of name string).
        // Each row is the format's TYPELESS, UNORM and UNORM_SRGB (BC4/BC5: SNORM) codes; only SRGB gets 5.
        private static readonly Dictionary<uint, (uint hash, byte channels, string name)> DxgiToBC = new()
        {
            { 70,  (2144980375, 4, "bc1") }, { 71,  (2144980375, 4, "bc1") }, { 72,  (2144980375, 5, "bc1") },
            { 76,  (2665659744, 4, "bc3") }, { 77,  (2665659744, 4, "bc3") }, { 78,  (2665659744, 5, "bc3") },
            { 79,  (1244191115, 4, "bc4") }, { 80,  (1244191115, 4, "bc4") }, { 81,  (1244191115, 4, "bc4") },
            { 82,  (3091421832, 4, "bc5") }, { 83,  (3091421832, 4, "bc5") }, { 84,  (3091421832, 4, "bc5") },
            { 97,  (1501047423, 4, "bc7") }, { 98,  (1501047423, 4, "bc7") }, { 99,  (1501047423, 5, "bc7") }
        };

        // Reverse: CRC32C hash → block size in bytes (8 bytes/block for DXT1/BC1/BC4, 16 for others).
        private static readonly Dictionary<uint, int> BcBlockSize = new()
        {
            { 2144980375, 8  }, // bc1
            { 2665659744, 16 }, // bc3
            { 1244191115, 8  }, // bc4
            { 3091421832, 16 }, // bc5
            { 1501047423, 16 }, // bc7
        };

        // ── Constants ─────────────────────────────────────────────────────────
        public const uint MAGIC_TDB = 0x42_44_5F_54; // "T_DB" in LE bytes on disk — READ as u32 MUST equal this
        /// <summary>
        /// Version 5 entries are 48 bytes and stop after CompressionLevel; version 6 adds the
        /// 8-byte TailHash, giving 56.
        /// </summary>
        public const uint VERSION_V5 = 5;
        public const uint VERSION_V6 = 6;
        public const uint ENTRY_SIZE_V5 = 48;
        public const uint ENTRY_SIZE_V6 = 56;
        /// <summary>
        /// Stored in each entry's TexMagic field; ReadDdsMetadata picks one from its is2K26
        /// argument.
        /// </summary>
        public const ushort TEX_MAGIC_2K25 = 525;  // 0x020D
        public const ushort TEX_MAGIC_2K26 = 526;  // 0x020E

        // BC format hashes (CRC32C of format string)
        public const uint BC1_HASH = 2144980375;
        public const uint BC3_HASH = 2665659744;
        public const uint BC4_HASH = 1244191115;
        public const uint BC5_HASH = 3091421832;
        public const uint BC7_HASH = 1501047423;

        // ── TDB Model ──────────────────────────────────────────────────────────
        public class TdbFile
        {
            public string? FilePath { get; set; }
            public uint Version { get; set; } = VERSION_V6;
            public uint EntrySize { get; set; } = ENTRY_SIZE_V6;
            public List<TdbEntry> Entries { get; set; } = new();
        }

        public class TdbEntry
        {
            public ulong AssetGuid { get; set; }
            public ushort TexMagic { get; set; }
            public ushort Height { get; set; }
            public uint Width { get; set; }
            public ulong TexGuid { get; set; }
            public uint DecompressedSize { get; set; }
            public uint BcFormatHash { get; set; }
            public byte ColorSpace { get; set; }
            public byte MipCount { get; set; }
            public uint CompressionLevel { get; set; }
            public ulong TailHash { get; set; }

            public string FormatName
            {
                get => BcFormatHash switch
                {
                    BC1_HASH => "BC1",
                    BC3_HASH => "BC3",
                    BC4_HASH => "BC4",
                    BC5_HASH => "BC5",
                    BC7_HASH => "BC7",
                    _ => $"0x{BcFormatHash:X8}"
                };
            }

            public string ColorSpaceName => ColorSpace switch
            {
                3 => "Linear",
                5 => "sRGB",
                _ => "Linear"
            };
        }

        // ── Read TDB ───────────────────────────────────────────────────────────
        public TdbFile ReadFile(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            using var br = new BinaryReader(fs);

            var tdb = new TdbFile { FilePath = path };

            // Header: TMagic (LE) + Version + Count + EntrySize
            uint tmagic = br.ReadUInt32();
            if (tmagic != MAGIC_TDB)
                throw new InvalidDataException($"Invalid TDB magic: expected 0x{MAGIC_TDB:X8} (T_DB), got 0x{tmagic:X8}");

            tdb.Version = br.ReadUInt32();
            uint count = br.ReadUInt32();
            tdb.EntrySize = br.ReadUInt32();

            // TailHash is read only when the version and the header's entry size both say v6, so a
            // v6 header that declares 48-byte entries is read as v5.
            bool isV6 = tdb.Version >= VERSION_V6 && tdb.EntrySize == ENTRY_SIZE_V6;

            for (uint i = 0; i < count; i++)
            {
                // Remembered so the reader can seek to entryStart + EntrySize afterwards, whatever
                // the number of bytes the fields consumed.
                long entryStart = fs.Position;

                var entry = new TdbEntry
                {
                    AssetGuid = br.ReadUInt64(),      // 0-7
                    TexMagic = br.ReadUInt16(),      // 8-9
                    Height = br.ReadUInt16(),      // 10-11
                    Width = br.ReadUInt32(),      // 12-15
                    TexGuid = br.ReadUInt64(),      // 16-23
                };
                // Skip 24-31 (reserved, must be zero)
                br.ReadUInt64(); // reserved

                entry.DecompressedSize = br.ReadUInt32(); // 32-35
                entry.BcFormatHash = br.ReadUInt32();   // 36-39
                entry.ColorSpace = br.ReadByte();          // 40
                entry.MipCount = br.ReadByte();          // 41
                br.ReadUInt16(); // 42-43 reserved
                entry.CompressionLevel = br.ReadUInt32(); // 44-47

                if (isV6)
                {
                    entry.TailHash = br.ReadUInt64(); // 48-55
                }

                tdb.Entries.Add(entry);

                // Seek to exact entry boundary to stay aligned
                long entryEnd = entryStart + tdb.EntrySize;
                // A declared EntrySize larger than the bytes read skips the extra bytes; a smaller
                // one seeks backwards and re-reads, so the header value decides the stride.
                if (fs.Position != entryEnd)
                    fs.Seek(entryEnd, SeekOrigin.Begin);
            }

            return tdb;
        }

        // ── Write TDB ──────────────────────────────────────────────────────────
        public void WriteFile(TdbFile tdb, string path)
        {
            // Sort by AssetGuid for binary search
            tdb.Entries.Sort((a, b) => a.AssetGuid.CompareTo(b.AssetGuid));

            // The entry size is derived from Version and the EntrySize property is not used, so a
            // TdbFile read with an odd entry size is written with a standard one.
            bool isV6 = tdb.Version >= VERSION_V6;
            uint entrySize = isV6 ? ENTRY_SIZE_V6 : ENTRY_SIZE_V5;

            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            using var bw = new BinaryWriter(fs);

            bw.Write(MAGIC_TDB);
            bw.Write(tdb.Version);
            // Count comes from the list after sorting, so header and body always agree.
            bw.Write((uint)tdb.Entries.Count);
            bw.Write(entrySize);

            foreach (var entry in tdb.Entries)
            {
                bw.Write(entry.AssetGuid);
                bw.Write(entry.TexMagic);
                bw.Write(entry.Height);
                bw.Write(entry.Width);
                bw.Write(entry.TexGuid);
                bw.Write((ulong)0); // reserved 24-31
                bw.Write(entry.DecompressedSize);
                bw.Write(entry.BcFormatHash);
                bw.Write(entry.ColorSpace);
                bw.Write(entry.MipCount);
                bw.Write((ushort)0); // reserved 42-43
                bw.Write(entry.CompressionLevel);

                if (isV6)
                    bw.Write(entry.TailHash);
            }

            tdb.FilePath = path;
        }

        // ── Merge / Add entries ─────────────────────────────────────────────────
        public void MergeEntries(TdbFile tdb, IEnumerable<TdbEntry> newEntries)
        {
            // ToDictionary throws ArgumentException if the existing list already holds two entries
            // with the same AssetGuid.
            var dict = tdb.Entries.ToDictionary(e => e.AssetGuid);

            foreach (var entry in newEntries)
            {
                // Incoming entries replace existing ones with the same AssetGuid, and a later
                // duplicate within newEntries wins over an earlier one.
                dict[entry.AssetGuid] = entry;
            }

            // The dictionary's order is not sorted; WriteFile sorts again before writing, but
            // FindByAssetGuid needs a sort first.
            tdb.Entries = dict.Values.ToList();
        }

        // ── Read DDS Metadata ─────────────────────────────────────────────────
        /// <summary>
        /// Parse a DDS file header and extract texture information needed for the TDB entry.
        /// </summary>
        public TdbEntry? ReadDdsMetadata(string ddsPath, bool is2K26 = true)
        {
            using var fs = new FileStream(ddsPath, FileMode.Open, FileAccess.Read);
            using var br = new BinaryReader(fs);

            // A DDS header is 4 bytes of magic plus 124 bytes of header, so shorter files cannot
            // hold one.
            if (fs.Length < 128)
                return null;

            uint magic = br.ReadUInt32();
            if (magic != 0x20534444) return null; // "DDS "

            br.ReadUInt32(); // dwSize (124)
            br.ReadUInt32(); // dwFlags
            uint height = br.ReadUInt32();
            uint width = br.ReadUInt32();
            br.ReadUInt32(); // dwPitchOrLinearSize
            br.ReadUInt32(); // dwDepth
            uint mipCount = br.ReadUInt32();

            // Skips the eleven reserved dwords, which leaves the stream at offset 76, the pixel
            // format.
            fs.Seek(44, SeekOrigin.Current); // reserved

            // DDS_PIXELFORMAT at offset 76
            uint pfSize = br.ReadUInt32();
            br.ReadUInt32(); // dwFlags
            uint fourCC = br.ReadUInt32();
            br.ReadUInt32(); // dwRGBBitCount
            fs.Seek(16, SeekOrigin.Current); // masks

            // After this the stream is at offset 128, where a DX10 extension header begins if
            // fourCC is "DX10".
            fs.Seek(20, SeekOrigin.Current); // caps + dwReserved2

            uint dxgiFormat = 0;
            uint bcHash = 0;
            byte channels = 4;

            if (fourCC == 0x30315844) // "DX10"
            {
                dxgiFormat = br.ReadUInt32(); // DXGI_FORMAT
                // Skip rest of DX10 header (array size, MSAA, pitch, hint)
            }
            else
            {
                // Legacy FourCCs are mapped onto a DXGI code so the single DxgiToBC table covers
                // both header kinds; DXT3 and DXT5 both map to BC3.
                dxgiFormat = fourCC switch
                {
                    0x31545844 => 71, // DXT1 → BC1
                    0x33545844 => 77, // DXT3 → BC3
                    0x35545844 => 77, // DXT5 → BC3
                    0x31495441 => 81, // ATI1 → BC4
                    0x32495441 => 84, // ATI2 → BC5
                    _ => 0
                };
            }

            // Map DXGI to BC format
            if (dxgiFormat == 0 || !DxgiToBC.TryGetValue(dxgiFormat, out var bcInfo))
                return null;

            bcHash = bcInfo.hash;
            channels = bcInfo.channels;

            // DDS mips at offset 28, width 16, height 12
            uint actualMipCount = mipCount > 0 ? mipCount : 1;
            uint decompressedSize = CalculateMipChainSize((int)width, (int)height, bcHash, (int)actualMipCount);

            // Compression level approximation: 3 with mips, 1 without
            uint compLevel = actualMipCount > 1 ? 3u : 1u;

            return new TdbEntry
            {
                TexMagic = is2K26 ? TEX_MAGIC_2K26 : TEX_MAGIC_2K25,
                Height = (ushort)height,
                Width = width,
                DecompressedSize = decompressedSize,
                BcFormatHash = bcHash,
                ColorSpace = channels,
                MipCount = (byte)actualMipCount,
                CompressionLevel = compLevel
            };
        }

        /// <summary>
        /// Calculate decompressed mip chain size for a given texture.
        /// </summary>
        public static uint CalculateMipChainSize(int width, int height, uint bcFormatHash, int mipCount)
        {
            // Only BC1/BC3/BC4/BC5/BC7 — 8 bytes/block (BC1/BC4) or 16 (BC3/BC5/BC7)
            if (!BcBlockSize.TryGetValue(bcFormatHash, out int blockSize))
                throw new ArgumentException($"Unknown BC format hash: 0x{bcFormatHash:X8}");

            uint total = 0;
            for (int i = 0; i < mipCount; i++)
            {
                // Mips below 4 pixels still take a full block. For example, a 256x128 BC1 texture
                // with 3 mips gives 64x32, 32x16 and 16x8 blocks: (2048 + 512 + 128) x 8 = 21504
                // bytes.
                int w = Math.Max(width >> i, 4);  // minimum 4x4 (1 block)
                int h = Math.Max(height >> i, 4);
                int blocksW = (w + 3) / 4;            // pixels → blocks
                int blocksH = (h + 3) / 4;
                // The sum is unchecked uint, so a very large chain wraps around without raising an
                // error.
                total += (uint)(blocksW * blocksH * blockSize);
            }
            return total;
        }

        // ── Hash Utilities ──────────────────────────────────────────────────────

        /// <summary>CRC32C (Castagnoli) of an ASCII string. Used for BC format hashes.</summary>
        public static uint ComputeCrc32C(string text)
        {
            uint crc = 0xFFFFFFFF;
            // Characters outside ASCII become '?' before hashing.
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x82F63B78 : crc >> 1;
            }
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// FNV-1a 64 of an asset path, lower-cased character by character. Used for AssetGuid.
        /// </summary>
        public static ulong ComputeAssetGuid(string assetPath)
        {
            ulong hash = 14695981039346656037UL; // FNV offset basis
            foreach (char ch in assetPath)
            {
                // Only the low byte of each lower-cased UTF-16 char is hashed, so non-ASCII
                // characters with the same low byte give the same GUID.
                hash ^= (byte)char.ToLowerInvariant(ch);
                hash *= 1099511628211UL;          // FNV prime
            }
            return hash;
        }

        // ── Path Utilities ──────────────────────────────────────────────────────

        /// <summary>
        /// Build asset path from DDS file path relative to mod root.
        /// e.g. D:\HADES2_mod_development\MyMod\Content\Art\Art\Bosses\Cerberus\Cerberus_Boss01_C_MTL_D.dds
        /// →    Content/Art/Art/Bosses/Cerberus/Cerberus_Boss01_C_MTL_D.tex
        /// </summary>
        public static string? BuildAssetPath(string fullPath, string modRoot)
        {
            if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(modRoot))
                return null;

            string norm = Path.GetFullPath(fullPath).Replace('\\', '/');
            // The trailing slash stops a sibling folder that shares the root's name as a prefix
            // from being treated as inside it.
            string normMod = Path.GetFullPath(modRoot).Replace('\\', '/').TrimEnd('/') + '/';

            var comparison = StringComparison.OrdinalIgnoreCase;
            // The prefix test ignores case to match the case-insensitive hash applied afterwards.
            if (!norm.StartsWith(normMod, comparison))
                return null;

            string relative = norm[normMod.Length..];

            // Replace .dds → .tex
            if (relative.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
                relative = relative[..^4] + ".tex";

            return relative;
        }

        // ── Scan folder for textures ─────────────────────────────────────────────
        public List<TdbEntry> ScanTexturesFromFolder(string textureDir, string modRoot, bool is2K26 = true)
        {
            var entries = new List<TdbEntry>();
            if (!Directory.Exists(textureDir)) return entries;

            string[] files = Directory.GetFiles(textureDir, "*.dds", SearchOption.AllDirectories);

            foreach (string file in files)
            {
                var meta = ReadDdsMetadata(file, is2K26);
                if (meta == null) continue;

                string? assetPath = BuildAssetPath(file, modRoot);
                if (assetPath == null) continue;

                meta.AssetGuid = ComputeAssetGuid(assetPath);
                meta.TexGuid = ComputeFileContentHash(file);
                // Matches the format note that TailHash equals AssetGuid in every record.
                meta.TailHash = meta.AssetGuid; // TailHash = AssetGuid

                entries.Add(meta);
            }
            return entries;
        }

        // ── Content Hash ────────────────────────────────────────────────────────
        private static ulong ComputeFileContentHash(string filePath)
        {
            // FNV-1a 64 of the whole file
            ulong hash = 14695981039346656037UL;
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            int b;
            // Reads one byte at a time through FileStream's internal buffer; the hash covers the
            // whole file including the DDS header.
            while ((b = fs.ReadByte()) != -1)
            {
                hash ^= (byte)b;
                hash *= 1099511628211UL;
            }
            return hash;
        }

        // ── Lookup by Asset GUID ────────────────────────────────────────────────
        /// <summary>
        /// Search for an entry by AssetGuid using binary search.
        /// Returns null if not found.
        /// </summary>
        public static TdbEntry? FindByAssetGuid(TdbFile tdb, ulong assetGuid)
        {
            // Requires Entries to be sorted ascending by AssetGuid, as WriteFile leaves them; an
            // empty list returns null at once.
            int left = 0, right = tdb.Entries.Count - 1;
            while (left <= right)
            {
                // Written this way so that left + right cannot overflow int.
                int mid = left + (right - left) / 2;
                ulong val = tdb.Entries[mid].AssetGuid;
                if (val == assetGuid)
                    return tdb.Entries[mid];
                if (val < assetGuid)
                    left = mid + 1;
                else
                    right = mid - 1;
            }
            return null;
        }
    }
}
