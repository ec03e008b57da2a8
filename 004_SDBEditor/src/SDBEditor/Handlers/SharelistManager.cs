using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SDBEditor.Models;

namespace SDBEditor.Handlers
{
    /// <summary>One string of a sharelist: the SDB entry's GUID and its text.</summary>
    public class SharelistEntry
    {
        public uint HashId { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// The local sharelist (the entries picked from the open SDB) and its .sharesdb text file: a header
    /// of "Key: value" lines (Title, Version, Description, Created, Modified, OnlineId, Twitter,
    /// Patreon, Discord, Website, and one "Update: {json}" line per SharelistUpdate), then one
    /// "HashID: 0x1234ABCD, text" line per entry. Line breaks and backslashes in values are written
    /// as \n, \r and \\.
    /// </summary>
    public class SharelistManager
    {
        private static readonly Lazy<SharelistManager> _instance = new Lazy<SharelistManager>(() => new SharelistManager());

        public static SharelistManager Instance => _instance.Value;

        public UniqueSharelistCollection Entries { get; } = new UniqueSharelistCollection();

        public SharelistMetadata? CurrentMetadata { get; set; }

        /// <summary>Writes the current entries with the given metadata; false when the file can't be written.</summary>
        public Task<bool> ExportToFileAsync(string filePath, SharelistMetadata metadata) =>
            ExportToFileAsync(filePath, metadata, Entries.ToList());

        public static async Task<bool> ExportToFileAsync(string filePath, SharelistMetadata metadata, IEnumerable<SharelistEntry> entries)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# SDBEditor sharelist");
                void Field(string key, string? value) { if (value != null) sb.Append(key).Append(": ").AppendLine(Escape(value)); }
                Field("Title", metadata.Title);
                Field("Version", metadata.Version);
                Field("Description", metadata.Description);
                Field("Created", metadata.CreatedDate.ToString("o", CultureInfo.InvariantCulture));
                Field("Modified", metadata.ModifiedDate.ToString("o", CultureInfo.InvariantCulture));
                Field("OnlineId", metadata.OnlineId?.ToString(CultureInfo.InvariantCulture));
                Field("Twitter", metadata.TwitterHandle);
                Field("Patreon", metadata.PatreonUrl);
                Field("Discord", metadata.DiscordUrl);
                Field("Website", metadata.WebsiteUrl);
                foreach (var update in metadata.Updates)
                    Field("Update", JsonConvert.SerializeObject(update));
                foreach (var entry in entries)
                    sb.Append("HashID: 0x").Append(entry.HashId.ToString("X8")).Append(", ").AppendLine(Escape(entry.Text ?? ""));
                await File.WriteAllTextAsync(filePath, sb.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>The header of a .sharesdb file; fields it lacks stay null (dates: the file's own times).</summary>
        public static SharelistMetadata GetFileMetadata(string filePath)
        {
            var metadata = new SharelistMetadata
            {
                CreatedDate = File.GetCreationTimeUtc(filePath),
                ModifiedDate = File.GetLastWriteTimeUtc(filePath),
            };
            foreach (var line in File.ReadLines(filePath))
            {
                int colon = line.IndexOf(':');
                if (line.StartsWith("#") || colon < 0) continue;
                string key = line.Substring(0, colon).Trim();
                string value = Unescape(line.Substring(colon + 1).TrimStart());
                switch (key)
                {
                    case "Title": metadata.Title = value; break;
                    case "Version": metadata.Version = value; break;
                    case "Description": metadata.Description = value; break;
                    case "Created": metadata.CreatedDate = ParseDate(value, metadata.CreatedDate); break;
                    case "Modified": metadata.ModifiedDate = ParseDate(value, metadata.ModifiedDate); break;
                    case "OnlineId": metadata.OnlineId = int.TryParse(value, out int id) ? id : null; break;
                    case "Twitter": metadata.TwitterHandle = value; break;
                    case "Patreon": metadata.PatreonUrl = value; break;
                    case "Discord": metadata.DiscordUrl = value; break;
                    case "Website": metadata.WebsiteUrl = value; break;
                    case "Update":
                        var update = JsonConvert.DeserializeObject<SharelistUpdate>(value);
                        if (update != null) metadata.Updates.Add(update);
                        break;
                }
            }
            return metadata;
        }

        /// <summary>The "HashID:" lines of a .sharesdb file; lines whose id doesn't parse are skipped.</summary>
        public static List<SharelistEntry> ReadEntries(string filePath)
        {
            var entries = new List<SharelistEntry>();
            foreach (var raw in File.ReadLines(filePath))
            {
                var line = raw.TrimStart();
                int comma = line.IndexOf(',');
                if (!line.StartsWith("HashID:") || comma < 0) continue;
                var id = line.Substring(7, comma - 7).Trim();
                bool hex = id.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
                if (!uint.TryParse(hex ? id.Substring(2) : id, hex ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out uint hashId))
                    continue;
                var text = line.Substring(comma + 1);
                entries.Add(new SharelistEntry { HashId = hashId, Text = Unescape(text.StartsWith(" ") ? text.Substring(1) : text) });
            }
            return entries;
        }

        /// <summary>
        /// Imports a .sharesdb into an SDB: entries whose GUID the SDB has take the sharelist's text,
        /// the others are added. The file's entries and metadata become the current sharelist. The
        /// whole file is read first, so a file that does not read changes nothing.
        /// </summary>
        public (int added, int updated) ImportIntoSdb(string filePath, SdbLib.SdbFile sdb)
        {
            var entries = ReadEntries(filePath);
            var metadata = GetFileMetadata(filePath);
            int added = 0, updated = 0;
            foreach (var e in entries)
            {
                if (sdb.ContainsGuid(e.HashId)) { if (sdb.GetText(e.HashId) != e.Text && sdb.Update(e.HashId, e.Text)) updated++; }
                else if (sdb.Add(e.HashId, e.Text)) added++;
            }
            Entries.Clear();
            Entries.AddRange(entries);
            CurrentMetadata = metadata;
            return (added, updated);
        }

        private static DateTime ParseDate(string value, DateTime fallback) =>
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : fallback;

        private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");

        private static string Unescape(string value)
        {
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    char next = value[++i];
                    sb.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else sb.Append(value[i]);
            }
            return sb.ToString();
        }
    }
}
