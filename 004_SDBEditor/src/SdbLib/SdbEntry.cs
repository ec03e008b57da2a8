using System;

namespace SdbLib {
    /// Represents a single entry in a KID_*.sdb file.
    /// Each entry maps a numeric GUID to a localized text string.

    public class SdbEntry {

        ///Numeric identifier for the string.
        public uint Guid { get; set; }

        /// Plaintext localized text for this entry.
        public string Text { get; set; }

        /// Original offset within the file (read-only metadata).
        public uint OriginalAddress { get; set; }

        /// Original byte size within the file (read-only metadata).
        public uint OriginalSize { get; set; }

        /// <summary>
        /// Text is never null after construction, and the later code relies on that.
        /// </summary>
        public SdbEntry() {
            Text = string.Empty;
        }

        public SdbEntry(uint guid, string text) {
            Guid = guid;
            // Null text becomes an empty string, so entries never hold null from this constructor.
            Text = text ?? string.Empty;
        }

        public override string ToString() {
            // For example, GUID 0x1A prints as "[0x0000001A] text".
            return $"[0x{Guid:X8}] {Text}";
        }
    }
}
