using MaterialEditor.Models;

namespace MaterialEditor.Services;

/// <summary>
/// Texture and JMTL references by path hash. A game path is the path of a file relative to the mod
/// root (the parent of the Characters or Arena folder it lies in), with .dds written as .tex; its
/// hash is the lower-case FNV-1a of that path. Texture @ref properties hold such hashes.
/// </summary>
public static class TextureRefService
{
    public static ulong ComputeFnv1aLower(string path) => TdbFileService.ComputeAssetGuid(path);

    public static string? GetRelativeGamePath(string fullPath, string modRoot) => TdbFileService.BuildAssetPath(fullPath, modRoot);

    /// <summary>The game path of a file under a root and its hash; ("", 0) when it is not under the root.</summary>
    public static (string gamePath, ulong hash) ComputeHashWithRoot(string fullPath, string modRoot)
    {
        var gamePath = GetRelativeGamePath(fullPath, modRoot);
        return gamePath == null ? ("", 0UL) : (gamePath, ComputeFnv1aLower(gamePath));
    }

    /// <summary>The parent of the nearest Characters or Arena folder above the path, or null.</summary>
    public static string? AutoDetectModRoot(string path) => FindAnchor(path)?.Parent?.FullName;

    /// <summary>True when the path lies under a Characters folder of a mod.</summary>
    public static bool IsCharacterPath(string path) =>
        string.Equals(FindAnchor(path)?.Name, "Characters", StringComparison.OrdinalIgnoreCase);

    private static DirectoryInfo? FindAnchor(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        for (var d = new FileInfo(Path.GetFullPath(path)).Directory; d?.Parent != null; d = d.Parent)
        {
            if (d.Name.Equals("Characters", StringComparison.OrdinalIgnoreCase) ||
                d.Name.Equals("Arena", StringComparison.OrdinalIgnoreCase))
                return d;
        }
        return null;
    }

    /// <summary>
    /// Sets each material's LinkedJmtlPath to the game path of the .jmtl in a Materials* folder beside
    /// the file whose path hash is the material's TOC hash.
    /// </summary>
    public static void PopulateLinkedJmtlPaths(MtlFile file, string mtlsPath)
    {
        var modRoot = AutoDetectModRoot(mtlsPath);
        var dir = Path.GetDirectoryName(Path.GetFullPath(mtlsPath));
        if (modRoot == null || dir == null) return;
        var byHash = new Dictionary<ulong, string>();
        foreach (var sub in Directory.EnumerateDirectories(dir, "Materials*"))
            foreach (var jmtl in Directory.EnumerateFiles(sub, "*.jmtl"))
            {
                var (gamePath, hash) = ComputeHashWithRoot(jmtl, modRoot);
                if (hash != 0) byHash[hash] = gamePath;
            }
        foreach (var m in file.Materials)
            if (m.TocHash != 0 && byHash.TryGetValue(m.TocHash, out var linked))
                m.LinkedJmtlPath = linked;
    }

    /// <summary>
    /// Points texture @refs at the textures of the mod: a ref whose hash is not one of the local
    /// textures (MaterialAuditService's Textures*/ and 2d/ folders), but which the texture DB names, is
    /// re-pointed to the local texture of the same name (from the folder that matches the JMTL
    /// folder's variant, else the first found).
    /// Returns how many refs changed.
    /// </summary>
    public static int SyncMaterialRefs(IList<MtlMaterial> materials, string mtlsPath, TextureHashDb? texDb = null, string? jmtlDir = null) =>
        SyncRefs(materials, mtlsPath, texDb, jmtlDir, null);

    /// <summary>
    /// SyncMaterialRefs for a bake: each change, and each ref that neither the mod nor the vanilla
    /// texture DB knows, is reported as a decision.
    /// </summary>
    public static int SyncMaterialRefsBakeMode(IList<MtlMaterial> materials, string mtlsPath, JmtlHashDb vanillaDb,
        TextureHashDb? vanillaTexDb, List<JmtlFileService.BakeDecision>? report, string? jmtlDir) =>
        SyncRefs(materials, mtlsPath, vanillaTexDb, jmtlDir, report);

    private static int SyncRefs(IList<MtlMaterial> materials, string mtlsPath, TextureHashDb? texDb, string? jmtlDir,
        List<JmtlFileService.BakeDecision>? report)
    {
        var modRoot = AutoDetectModRoot(mtlsPath);
        var dir = Path.GetDirectoryName(Path.GetFullPath(mtlsPath));
        if (modRoot == null || dir == null) return 0;

        string variant = MaterialAuditService.GetJmtlVariantSuffix(jmtlDir);
        // stem -> game path; the folder of the JMTL's own variant wins over the others.
        var localHashes = new HashSet<ulong>();
        var byStem = new Dictionary<string, (string Path, bool SameVariant)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (dds, suffix) in MaterialAuditService.EnumerateLocalDdsFiles(dir))
        {
            bool same = string.Equals(suffix, variant, StringComparison.OrdinalIgnoreCase);
            var (gamePath, hash) = ComputeHashWithRoot(dds, modRoot);
            if (hash == 0) continue;
            localHashes.Add(hash);
            var stem = Path.GetFileNameWithoutExtension(dds);
            if (!byStem.TryGetValue(stem, out var had) || (same && !had.SameVariant))
                byStem[stem] = (gamePath, same);
        }

        int changed = 0;
        foreach (var m in materials)
            foreach (var p in m.Properties)
            {
                if (p.Type != MtlPropertyType.Hash || !p.Name.EndsWith("@ref") || p.Value is not ulong cur) continue;
                if (cur == 0 || cur == ulong.MaxValue || localHashes.Contains(cur)) continue;
                var known = texDb?.GetPath(cur);
                if (!string.IsNullOrEmpty(known) && byStem.TryGetValue(Path.GetFileNameWithoutExtension(known), out var local))
                {
                    ulong next = ComputeFnv1aLower(local.Path);
                    p.Value = next;
                    changed++;
                    report?.Add(new JmtlFileService.BakeDecision(m.Name, p.Name, cur, next, "local-texture", local.Path)
                        { OldPath = known, Action = "rewritten" });
                }
                else if (texDb != null && known == null)
                {
                    report?.Add(new JmtlFileService.BakeDecision(m.Name, p.Name, cur, cur, "unknown-texture", "")
                        { Action = "kept" });
                }
            }
        return changed;
    }
}
