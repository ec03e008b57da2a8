namespace SDBEditor.Handlers
{
    /// <summary>
    /// Represents a single text string in an SDB file.
    /// </summary>
    public class SdbEntry
    {
        /// <summary>
        /// Unique identifier for this string.
        /// </summary>
        public uint Guid { get; set; }

        /// <summary>
        /// The actual text content of this entry.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Original address offset in the SDB file.
        /// </summary>
        public uint OriginalAddress { get; set; }

        /// <summary>
        /// Original size in bytes of this entry's data.
        /// </summary>
        public uint OriginalSize { get; set; }

        /// <summary>
        /// Both constructors leave Text non-null; OriginalAddress and OriginalSize stay 0 until
        /// set.
        /// </summary>
        public SdbEntry()
        {
            Text = string.Empty;
        }

        public SdbEntry(uint guid, string text)
        {
            Guid = guid;
            Text = text ?? string.Empty;
        }

        /// <summary>
        /// The GUID prints as eight hex digits, so 255 shows as [0x000000FF].
        /// </summary>
        public override string ToString() => $"[0x{Guid:X8}] {Text}";
    }
}
