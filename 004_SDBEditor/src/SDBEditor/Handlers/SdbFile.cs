namespace SDBEditor.Handlers
{
    /// <summary>
    /// Full-featured SDB file handler — load, edit, save, search, batch operations.
    /// Supports 1:1, 1:M, and M:M GUID relationships.
    /// </summary>
    public class SdbFile
    {
        /// <summary>
        /// Add refuses an existing GUID, so duplicate GUIDs in the list can only come from Load;
        /// every indexed entry is also in the list.
        /// </summary>
        private readonly List<SdbEntry> _entries = new();
        private readonly Dictionary<uint, SdbEntry> _guidIndex = new();

        /// <summary>Whether the original file uses yasg-mangled strings.</summary>
        public bool IsMangled { get; set; }

        /// <summary>File format detected during load.</summary>
        public SdbFormat Format { get; set; }

        /// <summary>Source file path, or null if loaded from bytes.</summary>
        public string? SourcePath { get; set; }

        /// <summary>Number of entries.</summary>
        public int Count => _entries.Count;

        #region Load

        /// <summary>
        /// Load an SDB file from raw bytes. Used internally by SdbTranslator.
        /// </summary>
        internal static SdbFile Load(byte[] fileBytes, string? sourcePath)
        {
            // At least 8 bytes are needed for the tag and the count, which are read with the
            // platform's byte order.
            if (fileBytes == null || fileBytes.Length < 8)
                throw new System.ArgumentException("Invalid SDB data");

            var sdb = new SdbFile { SourcePath = sourcePath };

            uint headerTag = System.BitConverter.ToUInt32(fileBytes, 0);
            uint count = System.BitConverter.ToUInt32(fileBytes, 4);

            switch (headerTag)
            {
                case 0x00000000: // raw
                case 0x00000100: // mangled
                    sdb.IsMangled = headerTag == 0x00000100;
                    var entryTable = SdbCrypto.ParseEntryTable(fileBytes, count);

                    // Auto-detect format on first mangled entry
                    if (sdb.IsMangled && entryTable.Count > 0)
                    {
                        // Format is detected only for mangled files with at least one record; raw
                        // or empty files keep Format unchanged.
                        bool isWwe2k26 = StringTransform.EvaluateMode(fileBytes, entryTable, sourcePath);
                        sdb.Format = isWwe2k26 ? SdbFormat.WWE2K26 : SdbFormat.Legacy;
                    }

                    foreach (var (strOffset, strLength, guid) in entryTable)
                    {
                        // Records whose string would run past the end of the data are dropped
                        // without error, so Count can be lower than the header count.
                        if ((long)strOffset + strLength > fileBytes.Length) continue;

                        var textBlob = new byte[strLength];
                        System.Array.Copy(fileBytes, (int)strOffset, textBlob, 0, (int)strLength);

                        // Demangle if needed
                        if (sdb.IsMangled)
                        {
                            // Demangling is keyed by the string's own file offset, so the same
                            // text decodes differently at different positions, and the bytes
                            // cannot be moved without re-encoding.
                            textBlob = sdb.Format == SdbFormat.WWE2K26
                                ? StringTransform.ProcessB(textBlob, strOffset)
                                : StringTransform.ProcessA(textBlob, (int)strOffset, false);
                        }

                        // Trailing NULs are stripped after decoding, so padded strings load
                        // without them.
                        string text = System.Text.Encoding.UTF8.GetString(textBlob).TrimEnd('\0');
                        var entry = new SdbEntry(guid, text)
                        {
                            OriginalAddress = strOffset,
                            OriginalSize = strLength
                        };
                        sdb._entries.Add(entry);
                        // Duplicate GUIDs in a file are all kept in _entries, but the index points
                        // only at the last one, so GetByGuid, Update and Diff see only that entry.
                        sdb._guidIndex[guid] = entry; // Last one wins for dict, but list holds all
                    }
                    break;

                default:
                    throw new System.IO.InvalidDataException($"Unknown SDB header tag: 0x{headerTag:X8}");
            }

            return sdb;
        }

        #endregion

        #region Save

        /// <summary>
        /// Save to file. Strings are mangled if original was mangled.
        /// </summary>
        public void Save(string filePath)
        {
            // Entries are always written in ascending GUID order, whatever order the list holds.
            // The sort is stable, so duplicate GUIDs keep their list order.
            var sorted = _entries.OrderBy(e => e.Guid).ToList();

            // FileMode.Create truncates an existing file before writing.
            using var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create);
            using var bw = new System.IO.BinaryWriter(fs);

            // Header
            bw.Write(IsMangled ? 0x100u : 0u);
            bw.Write((uint)sorted.Count);

            // String data starts after the header and the entry table
            int entryTableStart = 8 + sorted.Count * 12;
            // Only WWE2K26 files share storage: entries with identical text reuse the first copy's
            // offset, and no second blob is written.
            var stringsDict = Format == SdbFormat.WWE2K26 ? new Dictionary<string, uint>() : null;

            var stringBlobs = new List<byte[]>();
            uint currentOffset = (uint)entryTableStart;

            foreach (var entry in sorted)
            {
                string text = entry.Text ?? string.Empty;
                var textBytes = System.Text.Encoding.UTF8.GetBytes(text);

                uint stringOffset;
                if (stringsDict != null && stringsDict.TryGetValue(text, out stringOffset))
                {
                    // A reused string gets a table record only; currentOffset does not advance
                    // because nothing is added to stringBlobs.
                    bw.Write(stringOffset);
                    bw.Write((uint)textBytes.Length);
                    bw.Write(entry.Guid);
                }
                else
                {
                    stringOffset = currentOffset;
                    // Mangling uses the newly assigned offset, not OriginalAddress, so it must run
                    // after stringOffset is set; a saved string's bytes change whenever its
                    // position changes.
                    byte[] processed = IsMangled
                        ? (Format == SdbFormat.WWE2K26
                            ? StringTransform.ProcessB(textBytes, stringOffset)
                            : StringTransform.ProcessA(textBytes, (int)stringOffset, true))
                        : textBytes;

                    bw.Write(stringOffset);
                    bw.Write((uint)textBytes.Length);
                    bw.Write(entry.Guid);

                    stringsDict?.TryAdd(text, stringOffset);
                    stringBlobs.Add(processed);
                    // Each string is followed by one NUL byte that the recorded length leaves out.
                    // For example, "abc" at 44 records length 3, and the next string starts at 48.
                    currentOffset += (uint)(textBytes.Length + 1);
                }
            }

            // Blobs are written in the same order their offsets were handed out, which keeps each
            // table offset pointing at its own string.
            foreach (var blob in stringBlobs)
            {
                bw.Write(blob);
                bw.Write((byte)0);
            }

            // SourcePath changes only after every byte has been written; an exception leaves it as
            // it was.
            SourcePath = filePath;
        }

        /// <summary>
        /// Save to a byte array.
        /// </summary>
        public byte[] SaveToBytes()
        {
            // A temporary file is used so the bytes match Save exactly; it is deleted even if Save
            // throws, and SourcePath is kept pointing at the real file.
            string tempFile = System.IO.Path.GetTempFileName();
            string? sourcePath = SourcePath;
            try
            {
                Save(tempFile);
                return System.IO.File.ReadAllBytes(tempFile);
            }
            finally { SourcePath = sourcePath; System.IO.File.Delete(tempFile); }
        }

        #endregion

        #region Query

        /// <summary>Get a copy of all entries.</summary>
        public List<SdbEntry> GetAll() => new(_entries);

        /// <summary>Get entry by GUID, or null.</summary>
        public SdbEntry? GetByGuid(uint guid)
        {
            _guidIndex.TryGetValue(guid, out var entry);
            return entry;
        }

        /// <summary>Get text for a GUID, or null if not found.</summary>
        public string? GetText(uint guid) => GetByGuid(guid)?.Text;

        /// <summary>Get entry by index, or null.</summary>
        public SdbEntry? GetByIndex(int index)
        {
            if (index < 0 || index >= _entries.Count) return null;
            return _entries[index];
        }

        /// <summary>Get entries in a range.</summary>
        public List<SdbEntry> GetRange(int startIndex, int count)
        {
            // A negative start is clamped to 0. A start at or past the end gives a non-positive
            // count and an empty list.
            if (startIndex < 0) startIndex = 0;
            count = System.Math.Min(count, _entries.Count - startIndex);
            if (count <= 0) return new List<SdbEntry>();
            return _entries.GetRange(startIndex, count);
        }

        /// <summary>Check if a GUID exists.</summary>
        public bool ContainsGuid(uint guid) => _guidIndex.ContainsKey(guid);

        /// <summary>Check if any entry has the given text.</summary>
        public bool ContainsText(string text)
        {
            if (text == null) return false;
            return _entries.Any(e => e.Text == text);
        }

        /// <summary>Find all GUIDs that map to a given text. Supports 1:1, 1:M, M:M.</summary>
        public List<uint> LookupGuids(string text)
        {
            if (text == null) return new List<uint>();
            return _entries.Where(e => e.Text == text).Select(e => e.Guid).ToList();
        }

        /// <summary>Find a single GUID for text (first match).</summary>
        public uint? LookupGuid(string text)
        {
            if (text == null) return null;
            var entry = _entries.FirstOrDefault(e => e.Text == text);
            return entry?.Guid;
        }

        /// <summary>Build a reverse lookup: text → list of GUIDs.</summary>
        public Dictionary<string, List<uint>> BuildReverseLookup()
        {
            var result = new Dictionary<string, List<uint>>();
            foreach (var entry in _entries)
            {
                string key = entry.Text ?? string.Empty;
                if (!result.TryGetValue(key, out var list))
                {
                    list = new List<uint>();
                    result[key] = list;
                }
                list.Add(entry.Guid);
            }
            return result;
        }

        #endregion

        #region Search

        /// <summary>Search entries containing a substring (case-insensitive).</summary>
        public List<SdbEntry> Search(string query)
        {
            if (string.IsNullOrEmpty(query))
                return new List<SdbEntry>(_entries);

            // Both sides are lowered with the invariant culture; null text searches as "". An
            // empty or null query returns a copy of every entry.
            string q = query.ToLowerInvariant();
            return _entries.Where(e => (e.Text ?? "").ToLowerInvariant().Contains(q)).ToList();
        }

        /// <summary>Search entries matching a predicate.</summary>
        public List<SdbEntry> Search(System.Func<SdbEntry, bool> predicate)
        {
            return _entries.Where(predicate).ToList();
        }

        /// <summary>Search entries by GUID range.</summary>
        public List<SdbEntry> SearchByGuidRange(uint minGuid, uint maxGuid)
        {
            return _entries.Where(e => e.Guid >= minGuid && e.Guid <= maxGuid).ToList();
        }

        /// <summary>Find entries with empty text.</summary>
        public List<SdbEntry> FindEmpty()
        {
            // Whitespace-only text counts as empty, not just "".
            return _entries.Where(e => string.IsNullOrWhiteSpace(e.Text)).ToList();
        }

        /// <summary>Find duplicate text strings (case-sensitive).</summary>
        public List<List<SdbEntry>> FindDuplicates()
        {
            // Null and "" fall into the same group.
            return _entries
                .GroupBy(e => e.Text ?? "")
                .Where(g => g.Count() > 1)
                .Select(g => g.ToList())
                .ToList();
        }

        #endregion

        #region Modify

        /// <summary>Add a new entry. Returns true if added, false if GUID already exists.</summary>
        public bool Add(uint guid, string text)
        {
            if (_guidIndex.ContainsKey(guid)) return false;
            var entry = new SdbEntry(guid, text);
            _entries.Add(entry);
            _guidIndex[guid] = entry;
            return true;
        }

        /// <summary>Add a new entry with auto-generated GUID.</summary>
        public uint Add(string text)
        {
            uint guid = NextGuid();
            // The result of Add is ignored. NextGuid is max + 1, which wraps to 0 when the max is
            // uint.MaxValue in an unchecked context.
            Add(guid, text);
            return guid;
        }

        /// <summary>Add multiple entries. Returns list of added GUIDs.</summary>
        public List<uint> AddRange(IEnumerable<string> texts)
        {
            var result = new List<uint>();
            foreach (var text in texts)
                result.Add(Add(text));
            return result;
        }

        /// <summary>Add entry only if text doesn't already exist. Returns existing GUID or new GUID.</summary>
        public uint AddUnique(string text)
        {
            var existing = _entries.FirstOrDefault(e => e.Text == text);
            if (existing != null) return existing.Guid;
            return Add(text);
        }

        /// <summary>Add entries only if text doesn't already exist. Returns (added, skipped) counts.</summary>
        public (int added, int skipped) AddRangeUnique(IEnumerable<string> texts)
        {
            int added = 0, skipped = 0;
            // Null is matched as "". The set is also updated as texts are added, so repeats within
            // the input are skipped too.
            var existingTexts = new HashSet<string>(_entries.Select(e => e.Text ?? ""));

            foreach (var text in texts)
            {
                if (existingTexts.Contains(text ?? ""))
                    skipped++;
                else
                {
                    Add(text);
                    existingTexts.Add(text ?? "");
                    added++;
                }
            }
            return (added, skipped);
        }

        /// <summary>Update text for a GUID. Returns true if found and updated.</summary>
        public bool Update(uint guid, string newText)
        {
            if (!_guidIndex.TryGetValue(guid, out var entry)) return false;
            // Null is stored as "", so the save path never sees null from this call.
            entry.Text = newText ?? string.Empty;
            return true;
        }

        /// <summary>Find and replace across all entries. Returns count of replacements.</summary>
        public int FindAndReplace(string find, string replace, bool caseSensitive = false)
        {
            // An empty find string is rejected here. string.Replace throws on it, and
            // ReplaceInsensitive would never advance.
            if (string.IsNullOrEmpty(find)) return 0;

            replace ??= string.Empty;
            int count = 0;
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            foreach (var entry in _entries)
            {
                string text = entry.Text ?? "";
                if (text.IndexOf(find, comparison) >= 0)
                {
                    // Case-insensitive replace requires manual implementation
                    if (caseSensitive)
                        entry.Text = text.Replace(find, replace);
                    else
                        entry.Text = ReplaceInsensitive(text, find, replace);

                    // This counts entries changed, not occurrences. For example, "a a" with find
                    // "a" adds 1.
                    count++;
                }
            }
            return count;
        }

        /// <summary>Apply a transformation function to all entry texts.</summary>
        public int BatchUpdate(System.Func<SdbEntry, string> transform)
        {
            int count = 0;
            foreach (var entry in _entries)
            {
                string newText = transform(entry);
                // The comparison happens before null is turned into empty. A null result for an
                // entry whose text is already "" still counts as a change.
                if (newText != entry.Text)
                {
                    entry.Text = newText ?? string.Empty;
                    count++;
                }
            }
            return count;
        }

        /// <summary>Remove entry by GUID. Returns true if found and removed.</summary>
        public bool Remove(uint guid)
        {
            if (!_guidIndex.TryGetValue(guid, out var entry)) return false;
            // Only the indexed entry is removed from the list. Any earlier duplicate with the same
            // GUID stays in the list but can no longer be found by GUID.
            _entries.Remove(entry);
            _guidIndex.Remove(guid);
            return true;
        }

        /// <summary>Remove entries by GUID. Returns count removed.</summary>
        public int RemoveRange(IEnumerable<uint> guids)
        {
            int count = 0;
            foreach (var guid in guids)
                if (Remove(guid)) count++;
            return count;
        }

        /// <summary>Remove all entries matching a predicate. Returns count removed.</summary>
        public int RemoveWhere(System.Func<SdbEntry, bool> predicate)
        {
            // The matches are copied into a list first, so _entries is not changed while it is
            // being enumerated.
            var toRemove = _entries.Where(predicate).ToList();
            foreach (var entry in toRemove)
            {
                _entries.Remove(entry);
                _guidIndex.Remove(entry.Guid);
            }
            return toRemove.Count;
        }

        /// <summary>Remove all entries.</summary>
        public void Clear()
        {
            _entries.Clear();
            _guidIndex.Clear();
        }

        #endregion

        #region Merge

        /// <summary>
        /// Merge entries from another SDB file.
        /// Strategy controls what happens on GUID conflict.
        /// </summary>
        public (int added, int skipped, int conflicts) Merge(SdbFile other, MergeStrategy strategy = MergeStrategy.SkipConflicts)
        {
            int added = 0, skipped = 0, conflicts = 0;

            // Entries from other are taken in list order. If other repeats a GUID, the first copy
            // is added and the later ones hit the conflict branch.
            foreach (var entry in other._entries)
            {
                if (_guidIndex.ContainsKey(entry.Guid))
                {
                    switch (strategy)
                    {
                        case MergeStrategy.OverwriteConflicts:
                            // An overwrite counts as a conflict, not as skipped; null text is
                            // stored as "".
                            Update(entry.Guid, entry.Text);
                            conflicts++;
                            break;
                        default:
                            skipped++;
                            break;
                    }
                }
                else
                {
                    Add(entry.Guid, entry.Text);
                    added++;
                }
            }

            return (added, skipped, conflicts);
        }

        #endregion

        #region Diff

        /// <summary>Create a diff against another SDB file.</summary>
        public SdbDiff Diff(SdbFile other)
        {
            var diff = new SdbDiff();

            foreach (var e in _entries)
            {
                // Entries are matched by GUID only. Text is compared separately below, using
                // ordinal equality.
                if (!other._guidIndex.ContainsKey(e.Guid))
                    diff.OnlyInSource.Add(e);
            }

            foreach (var e in other._entries)
            {
                if (!_guidIndex.ContainsKey(e.Guid))
                    diff.OnlyInTarget.Add(e);
            }

            foreach (var e in _entries)
            {
                if (other._guidIndex.TryGetValue(e.Guid, out var otherEntry))
                {
                    if (e.Text != otherEntry.Text)
                    {
                        diff.Modified.Add(new SdbDiffEntry
                        {
                            Guid = e.Guid,
                            SourceText = e.Text,
                            TargetText = otherEntry.Text
                        });
                    }
                }
            }

            return diff;
        }

        #endregion

        #region Stats

        /// <summary>Get file statistics.</summary>
        public SdbStats GetStats()
        {
            var entriesTexts = _entries.Select(e => e.Text ?? "").ToList();

            return new SdbStats
            {
                TotalEntries = _entries.Count,
                UniqueTexts = new HashSet<string>(entriesTexts).Count,
                EmptyEntries = entriesTexts.Count(t => string.IsNullOrWhiteSpace(t)),
                DuplicateTexts = entriesTexts.GroupBy(t => t).Count(g => g.Count() > 1),
                MinGuid = _entries.Count > 0 ? _entries.Min(e => e.Guid) : 0,
                MaxGuid = _entries.Count > 0 ? _entries.Max(e => e.Guid) : 0,
                TotalTextBytes = entriesTexts.Sum(t => (long)System.Text.Encoding.UTF8.GetByteCount(t)),
                Format = Format,
                IsMangled = IsMangled
            };
        }

        #endregion

        #region NextGuid

        /// <summary>Get the next available GUID (max existing + 1, or base if empty).</summary>
        public uint NextGuid()
        {
            // An empty file starts numbering at this base value.
            if (_entries.Count == 0) return 0x10000000;
            return _entries.Max(e => e.Guid) + 1;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Replaces non-overlapping matches from left to right, ignoring case. For example, "AaA"
        /// with find "a" and replace "b" gives "bbb". The caller must pass a non-empty find.
        /// </summary>
        private static string ReplaceInsensitive(string source, string find, string replace)
        {
            int start = 0;
            var sb = new System.Text.StringBuilder();
            while (start < source.Length)
            {
                int pos = source.IndexOf(find, start, System.StringComparison.OrdinalIgnoreCase);
                if (pos < 0)
                {
                    sb.Append(source, start, source.Length - start);
                    break;
                }
                sb.Append(source, start, pos - start);
                sb.Append(replace);
                start = pos + find.Length;
            }
            return sb.ToString();
        }

        #endregion
    }

    /// <summary>Differences between two SDB files.</summary>
    public class SdbDiff
    {
        public List<SdbEntry> OnlyInSource { get; set; } = new();
        public List<SdbEntry> OnlyInTarget { get; set; } = new();
        public List<SdbDiffEntry> Modified { get; set; } = new();

        /// <summary>Whether the two files are identical.</summary>
        public bool AreEqual => OnlyInSource.Count == 0 && OnlyInTarget.Count == 0 && Modified.Count == 0;
    }

    /// <summary>A modified entry.</summary>
    public class SdbDiffEntry
    {
        public uint Guid { get; set; }
        public string? SourceText { get; set; }
        public string? TargetText { get; set; }
    }

    /// <summary>Statistics for an SDB file.</summary>
    public class SdbStats
    {
        public int TotalEntries { get; set; }
        public int UniqueTexts { get; set; }
        public int EmptyEntries { get; set; }
        public int DuplicateTexts { get; set; }
        public uint MinGuid { get; set; }
        public uint MaxGuid { get; set; }
        public long TotalTextBytes { get; set; }
        public SdbFormat Format { get; set; }
        public bool IsMangled { get; set; }
    }
}
