using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SDBEditor.Handlers;

namespace SDBEditor.Services
{
    /// <summary>How one private-use glyph is shown: its label, badge colour and shape, and its category.</summary>
    public class GlyphEntry
    {
        public string Label { get; set; }
        public string? Color { get; set; }
        public string? Shape { get; set; }
        public string? Category { get; set; }
    }

    /// <summary>
    /// The user's glyph mapping: glyph code (four upper-case hex digits, "E010") to GlyphEntry, with the
    /// author and game it was made for. Kept as JSON in glyph_mappings.json beside the editor's other
    /// user data; imported from and exported to other files in the same form.
    /// </summary>
    public class GlyphMappingConfig
    {
        private static readonly Lazy<GlyphMappingConfig> _instance = new Lazy<GlyphMappingConfig>(() => Load(SettingsPath));

        public static GlyphMappingConfig Instance => _instance.Value;

        public static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SDBEditor", "glyph_mappings.json");

        public string Author { get; set; } = "";
        public string GameVersion { get; set; } = "";
        public Dictionary<string, GlyphEntry> Mappings { get; set; } = new Dictionary<string, GlyphEntry>();

        private static string Key(char code) => ((int)code).ToString("X4");

        public IEnumerable<KeyValuePair<string, GlyphEntry>> GetAllMappingsSorted() =>
            Mappings.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList();

        public GlyphEntry? GetEntry(char code) => Mappings.TryGetValue(Key(code), out var entry) ? entry : null;

        /// <summary>The bracketed label for a glyph ("[A]"), or null when it has none.</summary>
        public string? GetLabel(char code)
        {
            var entry = GetEntry(code);
            return string.IsNullOrEmpty(entry?.Label) ? null : "[" + entry.Label + "]";
        }

        /// <summary>The glyph whose label (without brackets) this is, ignoring case.</summary>
        public char? GetCodeForLabel(string label)
        {
            foreach (var kv in Mappings)
            {
                if (string.Equals(kv.Value.Label, label, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(kv.Key, System.Globalization.NumberStyles.HexNumber, null, out int code))
                    return (char)code;
            }
            return null;
        }

        public void SetMapping(char code, string label, string color, string shape, string category) =>
            Mappings[Key(code)] = new GlyphEntry { Label = label, Color = color, Shape = shape, Category = category };

        /// <summary>Takes every mapping of the other config (replacing the same codes) and its author and game when set; returns how many.</summary>
        public int MergeFrom(GlyphMappingConfig other)
        {
            foreach (var kv in other.Mappings)
                Mappings[kv.Key.Trim().ToUpperInvariant()] = kv.Value;
            if (!string.IsNullOrEmpty(other.Author)) Author = other.Author;
            if (!string.IsNullOrEmpty(other.GameVersion)) GameVersion = other.GameVersion;
            return other.Mappings.Count;
        }

        /// <summary>A mapping of every glyph the editor knows by default, as plain badges.</summary>
        public static GlyphMappingConfig GenerateStarter()
        {
            var starter = new GlyphMappingConfig();
            foreach (var kv in SdbSpecialCharacters.GetAllMappings())
                starter.SetMapping(kv.Key, kv.Value.TrimStart('[').TrimEnd(']'), "#444444", "badge", kv.Key < '\uE010' ? "input" : "xbox");
            return starter;
        }

        public void Save() => ExportTo(SettingsPath);

        public void ExportTo(string filePath)
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(filePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>Reads a mapping file; throws when it is not one.</summary>
        public static GlyphMappingConfig ImportFrom(string filePath) =>
            JsonConvert.DeserializeObject<GlyphMappingConfig>(File.ReadAllText(filePath))
            ?? throw new InvalidDataException("Empty glyph mapping file");

        private static GlyphMappingConfig Load(string filePath)
        {
            try { return File.Exists(filePath) ? ImportFrom(filePath) : new GlyphMappingConfig(); }
            catch { return new GlyphMappingConfig(); }
        }
    }
}
