using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace MaterialEditor.Services;

/// <summary>
/// Maps texture stems to texture name-hashes and hashes to texture virtual paths.
/// Loaded from a text database where each line is
/// <c>stem<TAB>thash_hex<TAB>virtual_path</c> (the path column is optional).
/// Lookup is by stem (case-insensitive). Empty/unknown -> 0 (unset texture slot).
/// </summary>
public class TextureHashDb
{
    /// <summary>
    /// Stems compare case-insensitively, so "Skin_D" and "skin_d" share one entry and the last Add
    /// wins.
    /// </summary>
    private readonly Dictionary<string, ulong> _lookup = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Several stems may map to one hash; the path is keyed by hash, so they share a single path
    /// entry.
    /// </summary>
    private readonly Dictionary<ulong, string> _hashToPath = new();

    public int Count => _lookup.Count;

    public ulong Lookup(string stem)
    {
        // 0 means an unset texture slot, which is why loaders refuse to register a zero hash.
        return _lookup.TryGetValue(stem, out var h) ? h : 0UL;
    }

    /// <summary>True if this texture hash is registered.</summary>
    public bool ContainsHash(ulong hash)
    {
        // A hash added with no path still counts, because Add registers it with an empty path.
        return _hashToPath.ContainsKey(hash);
    }

    public string? GetPath(ulong hash)
    {
        // Returns an empty string, not null, for a hash registered without a path; null means the
        // hash is unknown.
        return _hashToPath.TryGetValue(hash, out var p) ? p : null;
    }

    public void Add(string stem, ulong hash, string? virtualPath = null)
    {
        // Re-adding a stem overwrites its hash; the old hash stays in the path table.
        _lookup[stem] = hash;
        // A known path always replaces any earlier one, including an empty placeholder.
        if (virtualPath != null)
        {
            _hashToPath[hash] = virtualPath;
        }
        else if (!_hashToPath.ContainsKey(hash))
        {
            // Path unknown — register the hash with an empty path
            _hashToPath[hash] = "";
        }
    }

    public static TextureHashDb LoadFromFile(string path)
    {
        var db = new TextureHashDb();
        foreach (var line in File.ReadLines(path))
        {
            // Blank lines and '#' lines are skipped, matching the header that SaveToFile writes.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
            {
                continue;
            }

            var parts = line.Split('\t');
            if (parts.Length < 2)
            {
                continue;
            }

            // Stems are lowercased here so saved files stay stable under the ordinal sort in
            // SaveToFile.
            var stem = parts[0].Trim().ToLowerInvariant();
            // A zero hash is dropped so it can't collide with the "unset" result of Lookup.
            if (string.IsNullOrEmpty(stem) || !ulong.TryParse(parts[1].Trim(), NumberStyles.HexNumber, null, out var hash) || hash == 0)
            {
                continue;
            }

            // A missing or blank third column leaves the path null, so Add keeps any earlier path
            // for the same hash.
            var virtPath = parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2])
                ? parts[2].Trim()
                : null;
            db.Add(stem, hash, virtPath);
        }

        return db;
    }

    /// <summary>
    /// Build a registry by walking a directory tree. Each .dds file's
    /// virtual path (relative to gameRoot with .dds→.tex) and the FNV-1a hash
    /// of that virtual path are registered under the file's stem. This lets the
    /// editor resolve tree-converted textures (.dds files) back to hashes
    /// without an external database.
    /// </summary>
    public static TextureHashDb BuildFromDirectory(string gameRoot)
    {
        var db = new TextureHashDb();
        // Separators are made forward slashes so the root prefix test and the hashed virtual path
        // agree on every platform.
        var normRoot = Path.GetFullPath(gameRoot).Replace('\\', '/');
        if (!normRoot.EndsWith("/"))
        {
            // A trailing slash keeps "C:/game2" from matching root "C:/game" as a prefix.
            normRoot += "/";
        }

        try
        {
            // An unreadable subfolder is skipped instead of ending the walk.
            foreach (var ddsFile in Directory.EnumerateFiles(gameRoot, "*.dds", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
            {
                var normFile = Path.GetFullPath(ddsFile).Replace('\\', '/');
                if (!normFile.StartsWith(normRoot, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The virtual path is relative to the root, e.g. root "C:/g/" and file
                // "C:/g/chars/a.dds" give "chars/a.dds".
                var virtualPath = normFile[normRoot.Length..];
                // Normalize to the .tex form
                if (virtualPath.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
                {
                    // "chars/a.dds" becomes "chars/a.tex"; the hash is taken from this .tex form,
                    // not from the file on disk.
                    virtualPath = virtualPath[..^4] + ".tex";
                }

                var stem = Path.GetFileNameWithoutExtension(ddsFile).ToLowerInvariant();
                // Files in different folders with the same stem overwrite each other in the stem
                // lookup, though each hash keeps its own path.
                var hash = TextureRefService.ComputeFnv1aLower(virtualPath);
                db.Add(stem, hash, virtualPath);
            }
        }
        catch { }

        // Any other enumeration error ends the walk early and returns whatever was registered up to
        // that point.
        return db;
    }

    public void SaveToFile(string path)
    {
        using var w = new StreamWriter(path);
        w.WriteLine("# TextureHashDb — stem\\thash_hex\\tvirtual_path");
        w.WriteLine($"# Generated: {DateTime.UtcNow:O}");
        w.WriteLine($"# Entries: {_lookup.Count}");

        // Output is sorted by stem so repeated saves of the same data give identical lines apart
        // from the timestamp.
        foreach (var (stem, hash) in _lookup.OrderBy(kv => kv.Key))
        {
            var vPath = _hashToPath.TryGetValue(hash, out var p) ? p : "";
            // The path column is left out when empty, which LoadFromFile reads back as "no path".
            w.WriteLine(vPath.Length > 0
                ? $"{stem}\t{hash:X16}\t{vPath}"
                : $"{stem}\t{hash:X16}");
        }
    }
}

/// <summary>
/// Maps .jmtl 64-bit hashes to human-readable virtual paths.
///
/// Load format: one entry per line, tab-separated:
///   hex-hash TAB virtual_path
/// Lines starting with '#' are comments. Optional "0x" prefix is stripped.
/// </summary>
public class JmtlHashDb
{
    private readonly Dictionary<ulong, string> _lookup = new();

    public int Count => _lookup.Count;

    public bool Contains(ulong hash) => _lookup.ContainsKey(hash);

    /// <summary>
    /// Returns the virtual path for <paramref name="hash"/>, or <c>null</c> if not in the DB.
    /// </summary>
    public string? ResolvePath(ulong hash)
    {
        return _lookup.TryGetValue(hash, out var p) ? p : null;
    }

    public void Add(ulong hash, string virtualPath)
    {
        // Zero is reserved and never stored, the same rule LoadFromFile applies.
        if (hash == 0) return;
        _lookup[hash] = virtualPath;
    }

    /// <summary>
    /// Load an entry database from disk. Malformed lines are skipped silently.
    /// </summary>
    public static JmtlHashDb LoadFromFile(string path)
    {
        var db = new JmtlHashDb();
        foreach (var rawLine in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(rawLine) || rawLine.StartsWith('#')) continue;
            var parts = rawLine.Split('\t');
            // Only the first column is required; a line without a tab stores an empty path for its
            // hash.
            var hexPart = parts[0].Trim();
            if (hexPart.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hexPart = hexPart[2..];
            if (!ulong.TryParse(hexPart, System.Globalization.NumberStyles.HexNumber, null, out var hash))
                continue;
            if (hash == 0) continue;
            var virtPath = parts.Length >= 2 ? parts[1].Trim() : string.Empty;
            // Later lines with the same hash overwrite earlier ones.
            db._lookup[hash] = virtPath;
        }
        return db;
    }
}
