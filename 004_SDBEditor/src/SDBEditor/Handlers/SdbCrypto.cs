/*
 * Opens, creates and inspects SDB data by reading whole files into byte arrays and passing them to
 * SdbFile.Load, and sends each string's bytes to one of two StringTransform routines chosen by
 * format. Format detection reads a header whose first 32-bit value must equal 256 and whose second
 * gives the entry count. It then parses fixed 12-byte entry records and lets
 * StringTransform.EvaluateMode choose between WWE2K26 and Legacy. A short file, any other header
 * value or an empty table falls back to Legacy. The string helpers wrap Mangle and Demangle with
 * UTF-8 conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SDBEditor.Handlers
{
    /// <summary>
    /// Public facade for SDB file handling.
    /// </summary>
    public static class SdbCrypto
    {
        public static SdbFile Open(string filePath)
        {
            // A missing file throws here, whereas IsMangled answers false for the same case.
            if (!File.Exists(filePath)) throw new FileNotFoundException("SDB file not found", filePath);
            var bytes = File.ReadAllBytes(filePath);
            return SdbFile.Load(bytes, filePath);
        }

        public static SdbFile Open(byte[] fileBytes, string? sourcePath = null)
            => SdbFile.Load(fileBytes, sourcePath);

        public static SdbFile Create(SdbFormat format = SdbFormat.Legacy, bool mangled = false)
            => new SdbFile { Format = format, IsMangled = mangled };

        public static bool IsMangled(string filePath)
        {
            if (!File.Exists(filePath)) return false;
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(fs);
            if (fs.Length < 8) return false;
            // Eight bytes must exist, but only the first uint is read; a value of 256 counts as
            // mangled.
            return br.ReadUInt32() == 256u;
        }

        public static SdbFormat DetectFormat(string filePath)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException("SDB file not found", filePath);
            return DetectFormat(File.ReadAllBytes(filePath), filePath);
        }

        public static SdbFormat DetectFormat(byte[] fileBytes, string? hint = null)
        {
            if (fileBytes == null || fileBytes.Length < 8) return SdbFormat.Legacy;
            var magic = BitConverter.ToUInt32(fileBytes, 0);
            if (magic != 256u) return SdbFormat.Legacy;
            var numStrings = BitConverter.ToUInt32(fileBytes, 4);
            var entries = ParseEntryTable(fileBytes, numStrings);
            // Only a nonempty table reaches EvaluateMode; an empty one keeps Legacy.
            if (entries.Count > 0 && StringTransform.EvaluateMode(fileBytes, entries, hint))
                return SdbFormat.WWE2K26;
            return SdbFormat.Legacy;
        }

        public static void ToggleMangle(string filePath, string? outputPath = null)
        {
            var file = Open(filePath);
            // Flipping the flag before saving writes the data back in the opposite form; with no
            // outputPath the source file itself is the target.
            file.IsMangled = !file.IsMangled;
            file.Save(outputPath ?? filePath);
        }

        public static byte[] Demangle(byte[] data, uint address, SdbFormat format)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            // Empty input skips the transform and returns an empty array.
            if (data.Length == 0) return Array.Empty<byte>();
            // WWE2K26 calls ProcessB identically for Mangle and Demangle, while Legacy passes the
            // direction through the encode flag.
            return format == SdbFormat.WWE2K26
                ? StringTransform.ProcessB(data, address)
                : StringTransform.ProcessA(data, (int)address, encode: false);
        }

        public static byte[] Mangle(byte[] data, uint address, SdbFormat format)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length == 0) return Array.Empty<byte>();
            return format == SdbFormat.WWE2K26
                ? StringTransform.ProcessB(data, address)
                : StringTransform.ProcessA(data, (int)address, encode: true);
        }

        /// <summary>
        /// Trailing NUL padding is stripped after decoding, so zero-filled storage comes back as
        /// bare text.
        /// </summary>
        public static string DemangleToString(byte[] data, uint address, SdbFormat format)
            => Encoding.UTF8.GetString(Demangle(data, address, format)).TrimEnd('\0');

        /// <summary>
        /// Null text becomes an empty byte array, which Mangle returns as empty.
        /// </summary>
        public static byte[] MangleFromString(string text, uint address, SdbFormat format)
            => Mangle(Encoding.UTF8.GetBytes(text ?? string.Empty), address, format);

        internal static List<(uint guid, uint address, uint size)> ParseEntryTable(byte[] fileBytes, uint numStrings)
        {
            var entries = new List<(uint, uint, uint)>();
            // Records start after the 8-byte header and each holds guid, address and size as three
            // uints, so entry 2 begins at byte 8 + 2*12 = 32.
            var cursor = 8;
            for (uint i = 0; i < numStrings; i++)
            {
                // A truncated table ends parsing without throwing, so the list may hold fewer than
                // numStrings entries.
                if (cursor + 12 > fileBytes.Length) break;
                var guid = BitConverter.ToUInt32(fileBytes, cursor); cursor += 4;
                var address = BitConverter.ToUInt32(fileBytes, cursor); cursor += 4;
                var size = BitConverter.ToUInt32(fileBytes, cursor); cursor += 4;
                entries.Add((guid, address, size));
            }
            return entries;
        }
    }
}
