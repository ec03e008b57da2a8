using System;
using System.Collections.Generic;
using System.IO;

namespace SdbLib {
    /// <summary>
    /// Main API surface for reading, modifying, and writing KID_*.sdb localization files.
    /// </summary>
    public static class SdbCrypto {

        /// Open and parse a KID_*.sdb file from disk.

        public static SdbFile Open(string filePath) {
            // A missing file throws here, while IsMangled returns false for the same case.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("SDB file not found", filePath);
            // The path is passed on as the hint that format detection may use.
            return SdbFile.Load(File.ReadAllBytes(filePath), filePath);
        }

        /// Open and parse an SDB file from raw bytes in memory. Useful when reading from Local Storage or a database BLOB.
        /// The byte array from a modern .sdb file.
        /// Optional path to use as a hint for format detection (e.g., "KID_US.sdb").

        public static SdbFile Open(byte[] fileBytes, string sourcePath = null) {
            return SdbFile.Load(fileBytes, sourcePath);
        }

        /// Create a new, empty SDB file.
        /// The target mangling format. Defaults to InGame/Legacy.
        /// Whether the file should be mangled on save. Defaults to Plaintext.

        public static SdbFile Create(SdbFormat format = SdbFormat.Legacy, bool mangled = false) {
            return new SdbFile {
                Format = format,
                IsMangled = mangled
            };
        }

        /// Check if a file is mangled by reading just the header tag (bytes 0-3).
        /// Faster than a full load if you only need mangle status.

        public static bool IsMangled(string filePath) {
            // Unlike Open, a missing or short file reports false instead of throwing.
            if (!File.Exists(filePath))
                return false;
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var br = new BinaryReader(fs)) {
                // Files shorter than the 8-byte header (tag plus count) are treated as not
                // mangled.
                if (fs.Length < 8)
                    return false;
                uint tag = br.ReadUInt32();
                // Only tag 0x100 counts as mangled; any other value, including unknown tags that
                // Load would reject, returns false.
                return tag == 0x100;
            }
        }

        /// Detect which mangling format a file uses (Legacy or WWE2K26).
        /// Reads the file and evaluates its string regions. Legacy is a safe fallback when detection is ambiguous.
        /// Path to the SDB file.
        /// The detected SdbFormat.

        public static SdbFormat DetectFormat(string filePath) {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("SDB file not found", filePath);
            return DetectFormat(File.ReadAllBytes(filePath), filePath);
        }

        /// Detect which mangling format an in-memory SDB file uses.
        /// The raw SDB file bytes.
        /// Optional file path hint for fallback detection.

        public static SdbFormat DetectFormat(byte[] fileBytes, string hint = null) {
            // Input that is null or too short for the header falls back to Legacy and is not
            // rejected.
            if (fileBytes == null || fileBytes.Length < 8)
                return SdbFormat.Legacy;

            uint tag = BitConverter.ToUInt32(fileBytes, 0);
            // A plaintext tag carries no format signal, so Legacy is returned without inspecting
            // the strings.
            if (tag != 0x100)
                return SdbFormat.Legacy; // Plaintext defaults safely

            uint numStrings = BitConverter.ToUInt32(fileBytes, 4);
            var entries = ParseEntryTable(fileBytes, numStrings);
            // With no readable entries there is nothing to evaluate, so Legacy is the fallback.
            if (entries.Count == 0)
                return SdbFormat.Legacy;

            return StringTransform.EvaluateMode(fileBytes, entries, hint)
                ? SdbFormat.WWE2K26
                : SdbFormat.Legacy;
        }

        /// Toggle mangle state on a file and save.
        /// If the file is currently mangled, it will be demangled. If plaintext, it will be mangled. Uses the file's existing Format property.
        /// Path to the SDB file.
        /// Optional output path. If null, the original file is overwritten.

        public static void ToggleMangle(string filePath, string outputPath = null) {
            var file = Open(filePath);
            // The Format detected on load is kept, so a file flipped to mangled is written in the
            // format it was read as.
            file.IsMangled = !file.IsMangled;
            file.Save(outputPath ?? filePath);
        }

        /// Demangle a raw byte array extracted from an SDB entry.
        /// The seed address (typically the entry's starting offset).

        public static byte[] Demangle(byte[] data, uint address, SdbFormat format) {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length == 0)
                return Array.Empty<byte>();
            // Any format other than WWE2K26 goes through ProcessA, so Legacy is the default
            // branch.
            return format != SdbFormat.WWE2K26
                ? StringTransform.ProcessA(data, (int)address, false)
                : StringTransform.ProcessB(data, address);
        }

        /// Mangle raw bytes using the specified format.
        /// The plaintext bytes to mangle.
        /// The seed address (typically the entry's starting offset).

        public static byte[] Mangle(byte[] data, uint address, SdbFormat format) {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length == 0)
                return Array.Empty<byte>();
            // ProcessB is called the same way for both directions, while ProcessA takes an
            // explicit mangle flag.
            return format != SdbFormat.WWE2K26
                ? StringTransform.ProcessA(data, (int)address, true)
                : StringTransform.ProcessB(data, address);
        }

        /// Helper to demangle a byte sequence and read it as a UTF-8 string.

        public static string DemangleToString(byte[] data, uint address, SdbFormat format) {
            byte[] plain = Demangle(data, address, format);
            // Trim trailing null terminators
            string str = System.Text.Encoding.UTF8.GetString(plain);
            // Demangled data may carry NUL terminators, and they are stripped after decoding.
            return str.TrimEnd('\0');
        }

        /// Helper to encode a plain string as UTF-8 and mangle it.

        public static byte[] MangleFromString(string text, uint address, SdbFormat format) {
            // Null text becomes an empty string, and empty input returns an empty array without
            // calling the transforms.
            byte[] plain = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
            return Mangle(plain, address, format);
        }

        internal static List<(uint address, uint size, uint guid)> ParseEntryTable(
            byte[] fileBytes, uint numStrings) {
            var entries = new List<(uint address, uint size, uint guid)>();
            // The entry table begins after the 8-byte header of tag and count.
            int offset = 8; 
            // numStrings comes from the file and is not trusted; the loop stops at the first
            // 12-byte record that would run past the end, so a count of 1,000 in a 32-byte file
            // yields 2 entries.
            for (int i = 0; i < numStrings; i++) {
                if (offset + 12 > fileBytes.Length)
                    break;
                uint address = BitConverter.ToUInt32(fileBytes, offset); offset += 4;
                uint size = BitConverter.ToUInt32(fileBytes, offset); offset += 4;
                uint guid = BitConverter.ToUInt32(fileBytes, offset); offset += 4;
                entries.Add((address, size, guid));
            }

            return entries;
        }

    }
}
