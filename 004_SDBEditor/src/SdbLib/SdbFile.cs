using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SdbLib {

    /// <summary>
    /// Represents an in-memory SDB file. Parses all entries into plaintext on load,
    /// allows modification, and re-mangles on save. In-memory only—no disk I/O on entry access.
    /// </summary>
    public class SdbFile {
        /// <summary>
        /// _entries keeps file order and _guidIndex maps GUID to entry; every add or remove must
        /// update both.
        /// </summary>
        private readonly List<SdbEntry> _entries = new List<SdbEntry>();
        private readonly Dictionary<uint, SdbEntry> _guidIndex = new Dictionary<uint, SdbEntry>();

        /// Whether this file is mangled (header tag = 0x100).
        public bool IsMangled { get; set; }

        ///Format used by the string mangler Legacy (ProcessA) or WWE2K26 (ProcessB).
        public SdbFormat Format { get; set; }

        /// File path this was loaded from (null if created in memory).
        public string SourcePath { get; set; }

        /// Number of entries in the file.
        public int Count => _entries.Count;

        /// Parse an SDB file from in-memory bytes. All strings are deobfuscated
        /// into plaintext. Uses sourcePath as a filename hint for format detection.

        internal static SdbFile Load(byte[] fileBytes, string sourcePath) {
            if (fileBytes == null || fileBytes.Length < 8)
                throw new ArgumentException("Invalid SDB data");

            // Format keeps its default value for plaintext files, since detection only runs for
            // mangled ones.
            var file = new SdbFile { SourcePath = sourcePath };

            uint tag = BitConverter.ToUInt32(fileBytes, 0);
            uint numStrings = BitConverter.ToUInt32(fileBytes, 4);

            // Only tags 0 and 0x100 are accepted; anything else throws InvalidDataException.
            switch (tag) {
                case 0:
                    file.IsMangled = false;
                    break;
                case 0x100:
                    file.IsMangled = true;
                    break;
                default:
                    throw new InvalidDataException(
                        $"Unknown SDB header tag: 0x{tag:X8}");
            }

            var entries = SdbCrypto.ParseEntryTable(fileBytes, numStrings);

            // Detection needs at least one entry; a mangled file with none keeps the default
            // Format.
            if (file.IsMangled && entries.Count > 0) {
                bool isWWE = StringTransform.EvaluateMode(fileBytes, entries, sourcePath);
                file.Format = isWWE ? SdbFormat.WWE2K26 : SdbFormat.Legacy;
            }

            foreach (var (address, size, guid) in entries) {
                // Entries whose data runs past the end of the file are skipped silently, so Count
                // can be lower than the header count. The sum is taken in long, so it cannot wrap.
                if ((long)address + size > fileBytes.Length)
                    continue;

                byte[] data = new byte[size];
                Array.Copy(fileBytes, (int)address, data, 0, (int)size);

                if (file.IsMangled) {
                    // Demangle using the detected format
                    data = file.Format != SdbFormat.WWE2K26
                        ? StringTransform.ProcessA(data, (int)address, false)
                        : StringTransform.ProcessB(data, address);
                }

                // Trim null terminator and decode UTF-8
                string text = System.Text.Encoding.UTF8.GetString(data).TrimEnd('\0');

                var entry = new SdbEntry(guid, text) {
                    OriginalAddress = address,
                    OriginalSize = size,
                };
                file._entries.Add(entry);
                // On duplicate GUIDs the list keeps both entries but the index points to the last
                // one.
                file._guidIndex[guid] = entry;
            }

            return file;
        }

        /// Save this file to disk. Re-mangles all strings if IsMangled is true.
        /// Two-pass layout: header table first, then string data (deduplicated for Format B).

        public void Save(string filePath) {
            // Entries are written in GUID order whatever their in-memory order, so a load-save
            // cycle can reorder the file.
            var sorted = _entries.OrderBy(e => e.Guid).ToList();

            using (var fs = new FileStream(filePath, FileMode.Create))
            using (var bw = new BinaryWriter(fs)) {
                // Header
                bw.Write(IsMangled ? 0x100u : 0u);
                bw.Write((uint)sorted.Count);

                // String data starts right after header + entry table
                int stringDataStart = 8 + 12 * sorted.Count;

                // Pass 1: Compute positions (dedup for Format B)
                var textToAddr = Format == SdbFormat.WWE2K26
                    ? new Dictionary<string, uint>()
                    : null;
                var encodedStrings = new List<byte[]>();

                uint curAddr = (uint)stringDataStart;
                foreach (var entry in sorted) {
                    string text = entry.Text ?? string.Empty;
                    byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(text);

                    // Format B: reuse address if text already written
                    if (textToAddr != null && textToAddr.TryGetValue(text, out uint existingAddr)) {
                        // A reused string gets the first occurrence's offset and no new bytes, so
                        // curAddr does not move.
                        bw.Write(existingAddr);
                        // The size field stores the UTF-8 length without the trailing NUL.
                        bw.Write((uint)utf8.Length);
                        bw.Write(entry.Guid);
                        continue;
                    }

                    // Each string is mangled with the offset it will occupy, so the offsets from
                    // pass 1 and the order of the data in pass 2 must stay in step.
                    uint curOffset = curAddr;
                    byte[] encoded = IsMangled
                        ? (Format == SdbFormat.WWE2K26 
                            ? StringTransform.ProcessB(utf8, curOffset) 
                            : StringTransform.ProcessA(utf8, (int)curOffset, true))
                        : utf8;

                    bw.Write(curOffset);
                    bw.Write((uint)utf8.Length);
                    bw.Write(entry.Guid);

                    textToAddr?.TryAdd(text, curOffset);
                    encodedStrings.Add(encoded);

                    // Each string advances the offset by its length plus 1 for the NUL written in
                    // pass 2; "Hi" takes 3 bytes.
                    curAddr += (uint)(utf8.Length + 1);
                }

                // Pass 2: String data area (NUL terminator)
                foreach (byte[] enc in encodedStrings) {
                    bw.Write(enc);
                    // The NUL is written unmangled after the encoded bytes.
                    bw.Write((byte)0);
                }
            }

            // SourcePath then points to the file just written; SaveToBytes puts its own back.
            SourcePath = filePath;
        }

        /// Save to a byte array instead of disk. Useful for storing in Local Storage, database BLOBs, or sending over the network.
        public byte[] SaveToBytes() {
            string tempPath = Path.GetTempFileName();
            string sourcePath = SourcePath;
            try {
                Save(tempPath);
                return File.ReadAllBytes(tempPath);
            } finally {
                // The temp file is deleted even if Save throws, and SourcePath stays the real file.
                SourcePath = sourcePath;
                File.Delete(tempPath);
            }
        }

        /// Returns all entries (shallow copy of the list).
        public List<SdbEntry> GetAll() {
            // The list is new, but the entries are shared, so edits through them change this file.
            return new List<SdbEntry>(_entries);
        }

        /// Get an entry by exact GUID. O(1) lookup.
        public SdbEntry GetByGuid(uint guid) {
            _guidIndex.TryGetValue(guid, out var entry);
            return entry;
        }

        /// Get the text for a specific GUID. Shorthand for GetByGuid()?.Text.
        public string GetText(uint guid) => GetByGuid(guid)?.Text;

        /// Get an entry by position index (0-based). Returns null if out of range.
        public SdbEntry GetByIndex(int index) {
            if (index < 0 || index >= _entries.Count) return null;
            return _entries[index];
        }

        /// Get a range of entries by position index.
        public List<SdbEntry> GetRange(int startIndex, int count) {
            if (startIndex < 0) startIndex = 0;
            // With a negative count, or a start past the end, an empty list is returned and no
            // exception is thrown.
            count = Math.Min(count, _entries.Count - startIndex);
            if (count <= 0) return new List<SdbEntry>();
            return _entries.GetRange(startIndex, count);
        }

        /// Whether any entry has the given GUID.
        public bool ContainsGuid(uint guid) => _guidIndex.ContainsKey(guid);

        /// Whether any entry has exactly the given text.
        public bool ContainsText(string text) {
            if (text == null) return false;
            return _entries.Any(e => e.Text == text);
        }

        /// Reverse lookup: find all GUIDs that map to the given text.
        /// For optimal performance with large files, use BuildReverseLookup() first.
        public List<uint> LookupGuids(string text) {
            if (text == null) return new List<uint>();
            // Texts are compared with ordinal, case-sensitive equality.
            return _entries.Where(e => e.Text == text).Select(e => e.Guid).ToList();
        }

        ///Reverse lookup: find the first GUID that maps to the given text.
        public uint? LookupGuid(string text) {
            if (text == null) return null;
            return _entries.FirstOrDefault(e => e.Text == text)?.Guid;
        }

        ///Build a dictionary for fast reverse lookup: text → GUIDs.
        ///The returned dictionary maps text strings to lists of GUIDs.

        public Dictionary<string, List<uint>> BuildReverseLookup() {
            var dict = new Dictionary<string, List<uint>>();
            foreach (var entry in _entries) {
                // Null text is filed under the empty-string key.
                string text = entry.Text ?? string.Empty;
                if (!dict.TryGetValue(text, out var list)) {
                    list = new List<uint>();
                    dict[text] = list;
                }
                list.Add(entry.Guid);
            }
            return dict;
        }

        /// Search for entries whose text contains the given substring (case-insensitive).
        public List<SdbEntry> Search(string query) {
            if (string.IsNullOrEmpty(query))
                return new List<SdbEntry>(_entries);
            string q = query.ToLowerInvariant();
            // Both sides are lowercased with the invariant culture, so the match does not depend
            // on the current culture.
            return _entries.Where(e =>
                (e.Text ?? "").ToLowerInvariant().Contains(q)).ToList();
        }

        /// Search entries using a custom predicate function.
        /// Example: Search(e => e.Guid > 0x20000000 && e.Text.Contains("[HULK]"))
        public List<SdbEntry> Search(Func<SdbEntry, bool> predicate) {
            return _entries.Where(predicate).ToList();
        }

        /// Search for entries within a GUID range (inclusive).
        public List<SdbEntry> SearchByGuidRange(uint minGuid, uint maxGuid) {
            return _entries.Where(e => e.Guid >= minGuid && e.Guid <= maxGuid).ToList();
        }

        /// Find entries with empty text (null, empty or whitespace-only string).
        public List<SdbEntry> FindEmpty() {
            return _entries.Where(e => string.IsNullOrWhiteSpace(e.Text)).ToList();
        }

        ///Find groups of entries that share the same text (duplicate strings).

        public List<List<SdbEntry>> FindDuplicates() {
            // Null and empty texts are grouped together as duplicates.
            return _entries.GroupBy(e => e.Text ?? "")
                .Where(g => g.Count() > 1)
                .Select(g => g.ToList())
                .ToList();
        }

        /// Add a new entry with a specific GUID.
        /// Returns false if an entry with the same GUID already exists.
        public bool Add(uint guid, string text) {
            if (_guidIndex.ContainsKey(guid))
                return false;
            var entry = new SdbEntry(guid, text);
            _entries.Add(entry);
            _guidIndex[guid] = entry;
            return true;
        }

        /// Add a new entry, automatically assigning the next available GUID.
        public uint Add(string text) {
            uint guid = NextGuid();
            // The result of the inner Add is ignored because NextGuid is above every existing
            // GUID, unless the maximum is 0xFFFFFFFF and the sum wraps to 0.
            Add(guid, text);
            return guid;
        }

        /// Bulk add multiple strings, each receiving the next available GUID.

        public List<uint> AddRange(IEnumerable<string> texts) {
            var assignedGuids = new List<uint>();
            foreach (string text in texts)
                assignedGuids.Add(Add(text));
            return assignedGuids;
        }

        /// Add a new entry with auto-assigned GUID, but only if the text doesn't already exist anywhere in the file.
        ///Returns existing GUID if text found, otherwise adds and returns new GUID

        public uint AddUnique(string text) {
            // A null text matches only an entry whose Text is null.
            var existing = _entries.FirstOrDefault(e => e.Text == text);
            if (existing != null) {
                return existing.Guid;
            }
            return Add(text);
        }

        /// Bulk add multiple strings with auto-assigned GUIDs, skipping any that already exist.
        /// Returns (addedCount, skippedCount)

        public (int added, int skipped) AddRangeUnique(IEnumerable<string> texts) {
            int added = 0;
            int skipped = 0;
            // Null texts are counted as empty, so the input and the existing texts are compared
            // the same way.
            var existing = new HashSet<string>(_entries.Select(e => e.Text ?? ""));

            foreach (string text in texts) {
                if (existing.Contains(text ?? "")) {
                    skipped++;
                    continue;
                }
                Add(text);
                // Adding to the set means repeats within the input are skipped too.
                existing.Add(text ?? "");
                added++;
            }
            return (added, skipped);
        }

        /// Update the text of an existing entry by GUID.
        /// Returns false if the GUID was not found.
        public bool Update(uint guid, string newText) {
            if (!_guidIndex.TryGetValue(guid, out var entry))
                return false;
            entry.Text = newText ?? string.Empty;
            return true;
        }

        ///  Find and replace a substring across all entry texts.
        ///The substring to find.
        ///The replacement string.
        ///If true, search is case-sensitive. Default is false.
        ///Number of entries that were modified.

        public int FindAndReplace(string find, string replace, bool caseSensitive = false) {
            if (string.IsNullOrEmpty(find))
                return 0;

            replace = replace ?? string.Empty;
            int count = 0;
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            foreach (var entry in _entries) {
                string text = entry.Text ?? string.Empty;
                if (text.IndexOf(find, comparison) >= 0) {
                    if (caseSensitive) {
                        entry.Text = text.Replace(find, replace);
                    } else {
                        entry.Text = ReplaceInsensitive(text, find, replace);
                    }
                    count++;
                }
            }
            return count;
        }

        // Helper for case-insensitive replace
        private static string ReplaceInsensitive(string source, string find, string replace) {
            int index = 0;
            var sb = new System.Text.StringBuilder();
            while (index < source.Length) {
                // Ordinal ignore-case matching agrees with the IndexOf test in FindAndReplace, so
                // an entry counted there is always changed here.
                int foundIdx = source.IndexOf(find, index, StringComparison.OrdinalIgnoreCase);
                if (foundIdx < 0) {
                    sb.Append(source, index, source.Length - index);
                    break;
                }
                sb.Append(source, index, foundIdx - index);
                sb.Append(replace);
                // The search resumes after the match, so replaced text is never searched again,
                // and "aa" replaced by "a" in "aaaa" gives "aa".
                index = foundIdx + find.Length;
            }
            return sb.ToString();
        }

        /// Batch update entry texts using a transformation function.
        /// Returns number of entries that were modified (old != new).
        public int BatchUpdate(Func<SdbEntry, string> transform) {
            int count = 0;
            foreach (var entry in _entries) {
                string newText = transform(entry);
                // The change test uses the value before null is converted, so a null result on an
                // empty-text entry counts as a change.
                if (newText != entry.Text) {
                    entry.Text = newText ?? string.Empty;
                    count++;
                }
            }
            return count;
        }

        /// Remove an entry by GUID. Returns false if GUID not found.
        public bool Remove(uint guid) {
            if (!_guidIndex.TryGetValue(guid, out var entry))
                return false;
            _entries.Remove(entry);
            _guidIndex.Remove(guid);
            return true;
        }

        /// Remove multiple entries by GUID.
        /// Returns number of entries actually removed.
        public int RemoveRange(IEnumerable<uint> guids) {
            int removed = 0;
            foreach (uint guid in guids) {
                if (Remove(guid))
                    removed++;
            }
            return removed;
        }

        /// Remove all entries matching a predicate.
        /// Returns number of entries removed.
        public int RemoveWhere(Func<SdbEntry, bool> predicate) {
            // Matches are collected first because removing from _entries while enumerating it
            // would throw.
            var toRemove = _entries.Where(predicate).ToList();
            foreach (var entry in toRemove) {
                _entries.Remove(entry);
                _guidIndex.Remove(entry.Guid);
            }
            return toRemove.Count;
        }

        /// Remove all entries from the file.
        public void Clear() {
            _entries.Clear();
            _guidIndex.Clear();
        }

        /// Merge entries from another file into this one.
        /// GUIDs not in this file are added; conflicts are resolved per strategy.
        /// Returns (added, skipped, overwritten) counts.
        public (int added, int skipped, int overwritten) Merge(
            SdbFile other, MergeStrategy strategy = MergeStrategy.SkipConflicts) {
            int added = 0, skipped = 0, overwritten = 0;

            // Both Update and Add copy the text into this file's own entries, so the other file is
            // never modified.
            foreach (var entry in other._entries) {
                if (_guidIndex.ContainsKey(entry.Guid)) {
                    switch (strategy) {
                        case MergeStrategy.OverwriteConflicts:
                            Update(entry.Guid, entry.Text);
                            overwritten++;
                            break;
                        default:
                            skipped++;
                            break;
                    }
                } else {
                    // Added entries take the other file's GUIDs, so NextGuid can rise afterward.
                    Add(entry.Guid, entry.Text);
                    added++;
                }
            }
            return (added, skipped, overwritten);
        }

        /// Compare this file with another. Returns entries that differ.
        public SdbDiff Diff(SdbFile other) {
            var diff = new SdbDiff();

            foreach (var entry in _entries) {
                if (!other._guidIndex.ContainsKey(entry.Guid))
                    diff.OnlyInSource.Add(entry);
            }

            foreach (var entry in other._entries) {
                if (!_guidIndex.ContainsKey(entry.Guid))
                    diff.OnlyInTarget.Add(entry);
            }

            foreach (var entry in _entries) {
                if (other._guidIndex.TryGetValue(entry.Guid, out var otherEntry)) {
                    // Texts are compared ordinally, so a change of case alone counts as modified.
                    if (entry.Text != otherEntry.Text) {
                        diff.Modified.Add(new SdbDiffEntry {
                            Guid = entry.Guid,
                            SourceText = entry.Text,
                            TargetText = otherEntry.Text,
                        });
                    }
                }
            }

            return diff;
        }

        /// Returns statistics about this file.
        public SdbStats GetStats() {
            var texts = _entries.Select(e => e.Text ?? "").ToList();
            return new SdbStats {
                TotalEntries = _entries.Count,
                UniqueTexts = new HashSet<string>(texts).Count,
                EmptyEntries = texts.Count(string.IsNullOrWhiteSpace),
                DuplicateTexts = texts.GroupBy(t => t).Count(g => g.Count() > 1),
                MinGuid = _entries.Count > 0 ? _entries.Min(e => e.Guid) : 0,
                MaxGuid = _entries.Count > 0 ? _entries.Max(e => e.Guid) : 0,
                TotalTextBytes = texts.Sum(t => (long)System.Text.Encoding.UTF8.GetByteCount(t)),
                Format = Format,
                IsMangled = IsMangled,
            };
        }

        /// Suggest the next sequential GUID starting from the highest existing GUID plus one. Returns 0x10000000 if no entries exist.
        public uint NextGuid() {
            // An empty file starts at 0x10000000; otherwise the highest GUID plus 1, which wraps
            // to 0 at 0xFFFFFFFF.
            if (_entries.Count == 0)
                return 0x10000000;
            return _entries.Max(e => e.Guid) + 1;
        }
    }

    /// <summary>Represents differences between two SDB files.</summary>
    public class SdbDiff {
        ///Entries in the source file that are missing from the target file.
        public List<SdbEntry> OnlyInSource { get; set; } = new List<SdbEntry>();

        /// Entries in the target file that are missing from the source file.
        public List<SdbEntry> OnlyInTarget { get; set; } = new List<SdbEntry>();

        /// Entries whose GUIDs match but whose texts differ.
        public List<SdbDiffEntry> Modified { get; set; } = new List<SdbDiffEntry>();

        ///Whether the files are identical (no differences found).
        public bool AreEqual => OnlyInSource.Count == 0 && OnlyInTarget.Count == 0 && Modified.Count == 0;
    }

    ///Represents a single modified entry between two SDB files.
    public class SdbDiffEntry {
        public uint Guid { get; set; }
        public string SourceText { get; set; }
        public string TargetText { get; set; }
    }

    ///Aggregate statistics about an SDB file.
    public class SdbStats {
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
