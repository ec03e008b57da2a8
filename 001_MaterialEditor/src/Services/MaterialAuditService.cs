/*
 * Checks a loaded material file against the texture files found next to it on disk and against a
 * shader database schema. AuditFile indexes each .dds under the directory's Textures* subfolders
 * by a hash of its game-relative path. It then classifies each Hash-typed @ref property by looking
 * up its value in that index and comparing the texture and material variant folders. Local files
 * whose hash no property matched become orphans, and when a database service was supplied, each
 * material's property names are compared with that service's baseline defaults. The findings are
 * gathered in an AuditResult, whose counts and Summary are recomputed from its lists on every
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MaterialEditor.Models;

namespace MaterialEditor.Services
{
    /// <summary>How a texture @ref of an audited material resolves against the local files.</summary>
    public enum RefStatus
    {
        /// <summary>
        /// The hash was found locally, and its first match is in the same variant tier as the JMTL.
        /// </summary>
        OK,
        /// <summary>
        /// The hash was found locally, but its first match is in a different Textures tier.
        /// </summary>
        CrossVariant,
        /// <summary>
        /// No local file hashes to this value.
        /// </summary>
        NoLocalMatch,
        /// <summary>
        /// The hash is 0 or ulong.MaxValue.
        /// </summary>
        Zero,
    }

    public class MaterialAuditService
    {
        /// <summary>
        /// When this is null (the parameterless constructor), the schema parity pass gets an empty
        /// schema for every material and skips them all.
        /// </summary>
        private readonly ShaderDatabaseService? _dbService;

        public MaterialAuditService() { }
        public MaterialAuditService(ShaderDatabaseService dbService) { _dbService = dbService; }

        /// <summary>
        /// Returns early with only GlobalNote set when the file or path is missing or no mod root
        /// is detected. Otherwise it runs the reference, orphan and schema passes on one result, in
        /// that order.
        /// </summary>
        public AuditResult AuditFile(MtlFile file, string filePath)
        {
            var result = new AuditResult { FilePath = filePath };
            if (file == null || string.IsNullOrEmpty(filePath))
            {
                result.GlobalNote = "No file loaded.";
                return result;
            }

            string fileDir = Path.GetDirectoryName(filePath)!;
            string? modRoot = TextureRefService.AutoDetectModRoot(filePath);
            // GetDirectoryName returns null for a root path, so that case also stops here.
            if (fileDir == null || modRoot == null)
            {
                result.GlobalNote = "Couldn't determine the mod root for path resolution. Save the file inside a recognised character/arena folder first.";
                return result;
            }

            // Build a hash → list-of-local-files index across all Textures_*/ subfolders.
            // When several local files share a hash, the audit uses the first entry and
            // lists the others.
            var localByHash = new Dictionary<ulong, List<LocalFileInfo>>();
            foreach (var (fullPath, variantSuffix) in EnumerateLocalDdsFiles(fileDir))
            {
                string? gameRel = TextureRefService.GetRelativeGamePath(fullPath, modRoot);
                // Files that have no game-relative path under the mod root are left out of the
                // index, so they can never match an @ref.
                if (gameRel == null) continue;

                // The key is the same kind of value an @ref property stores, which lets the loop
                // below match property values directly against this dictionary.
                ulong h = TextureRefService.ComputeFnv1aLower(gameRel);
                if (!localByHash.TryGetValue(h, out var bucket))
                {
                    bucket = new List<LocalFileInfo>();
                    localByHash[h] = bucket;
                }
                bucket.Add(new LocalFileInfo
                {
                    FullPath = fullPath,
                    VariantSuffix = variantSuffix,
                    GameRelativePath = gameRel,
                });

                // .DDS-cased extension is fine for filesystems but worth a heads-up.
                // Surface as informational.
                string ext = Path.GetExtension(fullPath);
                // Flags four-character extensions that contain any uppercase letter, such as
                // ".DDS" or ".Dds"; ".dds" passes.
                if (ext is { Length: 4 } && ext != ext.ToLowerInvariant())
                    result.UppercaseDdsFiles.Add(fullPath);
            }

            // Walk @ref properties on the loaded material.
            var referencedHashes = new HashSet<ulong>();
            // Computed once and compared against every matched reference in all materials.
            string jmtlVariant = GetJmtlVariantSuffixFromFile(file);

            foreach (var mat in file.Materials)
            {
                foreach (var prop in mat.Properties)
                {
                    if (!prop.Name.EndsWith("@ref")) continue;
                    if (prop.Type != MtlPropertyType.Hash) continue;

                    // A value that is not a ulong becomes 0 and so falls into the Zero case.
                    ulong hash = prop.Value is ulong ul ? ul : 0UL;
                    var entry = new RefAuditEntry
                    {
                        MaterialName = mat.Name,
                        PropertyName = prop.Name,
                        Hash = hash,
                    };

                    if (hash == 0UL || hash == ulong.MaxValue)
                    {
                        entry.Status = RefStatus.Zero;
                        entry.Detail = "Will be resolved at save time by the editor.";
                    }
                    else if (localByHash.TryGetValue(hash, out var locals))
                    {
                        // Only matched hashes are recorded, so the orphan pass below depends on
                        // this loop having finished.
                        referencedHashes.Add(hash);
                        // The first file in the bucket is whichever EnumerateLocalDdsFiles yielded
                        // first for this hash.
                        var primary = locals[0];
                        // The comparison ignores case: the suffix "Exalted" matches a JMTL in
                        // Materials_exalted, and two empty suffixes also match.
                        bool sameVariant = string.Equals(primary.VariantSuffix, jmtlVariant,
                            StringComparison.OrdinalIgnoreCase);
                        if (sameVariant)
                        {
                            entry.Status = RefStatus.OK;
                            entry.Detail = "→ " + Path.GetFileName(primary.FullPath);
                            entry.ResolvedPath = primary.FullPath;
                        }
                        else
                        {
                            // The local file lives in a different Textures_*/ tier than the
                            // editing JMTL. This is not necessarily an error, but it's worth
                            // highlighting.
                            entry.Status = RefStatus.CrossVariant;
                            // Builds folder labels for the message; for example, the suffix
                            // "Exalted" gives "Textures_Exalted/", and an empty suffix gives
                            // "Textures/".
                            string fileTier = string.IsNullOrEmpty(primary.VariantSuffix)
                                ? "Textures/" : $"Textures_{primary.VariantSuffix}/";
                            string jmtlTier = string.IsNullOrEmpty(jmtlVariant)
                                ? "canonical Materials/" : $"Materials_{jmtlVariant}/";
                            entry.Detail = $"→ {Path.GetFileName(primary.FullPath)} (from {fileTier}, " +
                                           $"this JMTL is in {jmtlTier} — likely intentional but verify)";
                            entry.ResolvedPath = primary.FullPath;
                        }
                        // If the hash matches more than one local file, mention the others.
                        if (locals.Count > 1)
                        {
                            // For example, matches a.dds, b.dds and c.dds give a Detail ending in
                            // " (also: b.dds, c.dds)".
                            entry.Detail += " (also: " + string.Join(", ",
                                locals.Skip(1).Select(m => Path.GetFileName(m.FullPath))) + ")";
                        }
                    }
                    else
                    {
                        entry.Status = RefStatus.NoLocalMatch;
                        entry.Detail = "No local file matches this hash. Engine will fall back " +
                                       "to vanilla CAKs at runtime — you'll see another character's " +
                                       "texture in-game.";
                    }

                    result.Entries.Add(entry);
                }
            }

            // Files on disk whose hash isn't referenced by any loaded @ref. Walk localByHash
            // directly so duplicates show up as multiple orphans.
            foreach (var (h, locals) in localByHash)
            {
                // A hash matched by any @ref is skipped as a whole, so every file sharing it
                // counts as referenced, not just the primary one.
                if (referencedHashes.Contains(h)) continue;
                foreach (var l in locals)
                    result.OrphanFiles.Add(new OrphanFile
                    {
                        FullPath = l.FullPath,
                        GameRelativePath = l.GameRelativePath,
                    });
            }

            // Property parity check — compare actual properties against the DB schema.
            string wireKey = GameFormatInfo.GetDatabaseFormatKey(file);
            foreach (var mat in file.Materials)
            {
                var actualNames = new HashSet<string>(mat.Properties.Select(p => p.Name), StringComparer.Ordinal);
                // A null service gives an empty list, and an empty schema skips the material.
                var schemaProps = _dbService?.GetBaselineDefaults(mat.Shader, mat.TemplateType, wireKey)
                                  .ToList() ?? new List<(string Name, MtlPropertyType Type, object Default)>();
                if (schemaProps.Count == 0) continue;

                // Only names are compared, ordinally and with case. A property that exists with a
                // different type is not reported, and extra properties absent from the schema are
                // ignored.
                var missing = schemaProps
                    .Where(e => !actualNames.Contains(e.Name))
                    .Select(e => new SchemaMissingEntry
                    {
                        MaterialName = mat.Name,
                        PropertyName = e.Name,
                        Type = e.Type,
                        IsTextureRef = e.Name.EndsWith("@ref"),
                    })
                    .ToList();

                if (missing.Count > 0)
                    result.SchemaMissing.AddRange(missing);
            }

            return result;
        }

        /// <summary>
        /// Enumerates every .dds file under any <c>Textures_*</c> subdirectory of
        /// <paramref name="modelDir"/>. Yields the full filesystem path plus the
        /// variant suffix (the part after <c>Textures_</c>, or empty for canonical
        /// <c>Textures/</c>). Catches cross-variant overrides where a JMTL in
        /// <c>Materials_Exalted/</c> references a file shipped in <c>Textures/</c>.
        /// </summary>
        public static IEnumerable<(string fullPath, string variantSuffix)> EnumerateLocalDdsFiles(string modelDir)
        {
            // The method runs lazily, so nothing touches the filesystem until the caller
            // enumerates, and a missing directory yields nothing.
            if (!Directory.Exists(modelDir)) yield break;

            IEnumerable<string> variantDirs;
            try { variantDirs = Directory.EnumerateDirectories(modelDir); }
            catch { yield break; }

            foreach (var dir in variantDirs)
            {
                string name = Path.GetFileName(dir);
                // Only immediate subfolders are examined, and any whose name starts with
                // "Textures" in any case qualifies.
                if (!name.StartsWith("Textures", StringComparison.OrdinalIgnoreCase)) continue;
                // For example, Textures_Exalted gives "Exalted", Textures gives "", and
                // TexturesOld gives "Old"; every leading underscore is trimmed.
                string suffix = name.Length > "Textures".Length
                    ? name.Substring("Textures".Length).TrimStart('_')
                    : "";

                // Files directly in the variant dir AND under 2d/ both count.
                string[] directFiles;
                // An unreadable variant folder is skipped entirely, and the loop moves on to the
                // next folder.
                try { directFiles = Directory.GetFiles(dir, "*.dds", SearchOption.TopDirectoryOnly); }
                catch { continue; }
                foreach (string f in directFiles)
                    yield return (f, suffix);

                string twoDDir = Path.Combine(dir, "2d");
                if (Directory.Exists(twoDDir))
                {
                    string[] twoDFiles;
                    // A failure here skips only the 2d listing; files already yielded from the
                    // variant folder itself remain.
                    try { twoDFiles = Directory.GetFiles(twoDDir, "*.dds", SearchOption.TopDirectoryOnly); }
                    catch { continue; }
                    foreach (string f in twoDFiles)
                        yield return (f, suffix);
                }
            }
        }

        /// <summary>
        /// Extracts the variant suffix from the source JMTL directory (e.g.
        /// <c>Materials_Exalted/</c> → <c>"Exalted"</c>, <c>Materials/</c> → <c>""</c>).
        /// </summary>
        private static string GetJmtlVariantSuffixFromFile(MtlFile file) => GetJmtlVariantSuffix(file.JmtlSourceDir);

        /// <summary>The variant suffix of a JMTL folder; "" for none, Materials/ or another name.</summary>
        internal static string GetJmtlVariantSuffix(string? jmtlSourceDir)
        {
            if (string.IsNullOrEmpty(jmtlSourceDir)) return "";
            // Trailing separators are trimmed so that the last segment is the folder name; for
            // example, "mod/Materials_Exalted/" gives "Materials_Exalted", which yields "Exalted".
            string variantDirName = Path.GetFileName(jmtlSourceDir.TrimEnd('/', '\\'));
            if (string.Equals(variantDirName, "Materials", StringComparison.OrdinalIgnoreCase))
                return "";
            if (!variantDirName.StartsWith("Materials", StringComparison.OrdinalIgnoreCase))
                return "";
            return variantDirName.Substring("Materials".Length).TrimStart('_');
        }

        private struct LocalFileInfo
        {
            public string FullPath;
            public string VariantSuffix;
            public string GameRelativePath;
        }
    }

    public class RefAuditEntry
    {
        public string MaterialName { get; set; } = string.Empty;
        public string PropertyName { get; set; } = string.Empty;
        public ulong Hash { get; set; }
        public RefStatus Status { get; set; }
        public string Detail { get; set; } = string.Empty;

        /// <summary>Resolved full path on disk when the lookup succeeded; null otherwise.</summary>
        public string? ResolvedPath { get; set; }

        /// <summary>
        /// Returns one display line: a status icon, then Material.Property and the Detail text; an
        /// unmapped status shows "?".
        /// </summary>
        public string ShortLine()
        {
            string icon = Status switch
            {
                RefStatus.OK => "✓",
                RefStatus.CrossVariant => "↗",
                RefStatus.NoLocalMatch => "✗",
                RefStatus.Zero => "○",
                _ => "?",
            };
            return $"{icon} {MaterialName}.{PropertyName}  {Detail}";
        }
    }

    public class OrphanFile
    {
        public string FullPath { get; set; } = string.Empty;
        public string GameRelativePath { get; set; } = string.Empty;
    }

    public class SchemaMissingEntry
    {
        public string MaterialName { get; set; } = string.Empty;
        public string PropertyName { get; set; } = string.Empty;
        public MtlPropertyType Type { get; set; }
        public bool IsTextureRef { get; set; }   // @ref property — missing one is a bigger deal than a scalar

        public string ShortLine()
        {
            // The icon separates missing texture references from missing scalar values.
            string icon = IsTextureRef ? "🔗" : "·";
            return $"{icon} {MaterialName}.{PropertyName}  ({Type})";
        }
    }

    public class AuditResult
    {
        public string FilePath { get; set; } = string.Empty;
        public List<RefAuditEntry> Entries { get; } = new();
        public List<OrphanFile> OrphanFiles { get; } = new();
        public List<SchemaMissingEntry> SchemaMissing { get; } = new();
        public List<string> UppercaseDdsFiles { get; } = new();

        /// <summary>"Note" reason when the audit couldn't run (unmodded file, no mod root, etc.).</summary>
        public string? GlobalNote { get; set; }

        /// <summary>
        /// Each count re-scans the whole list on every access.
        /// </summary>
        public int OkCount => Entries.Count(e => e.Status == RefStatus.OK);
        public int CrossVariantCount => Entries.Count(e => e.Status == RefStatus.CrossVariant);
        public int NoLocalMatchCount => Entries.Count(e => e.Status == RefStatus.NoLocalMatch);
        public int ZeroCount => Entries.Count(e => e.Status == RefStatus.Zero);
        public int SchemaMissingRefCount => SchemaMissing.Count(s => s.IsTextureRef);
        public int SchemaMissingScalarCount => SchemaMissing.Count(s => !s.IsTextureRef);

        public string Summary()
        {
            // A GlobalNote means the audit stopped early, so the note replaces the counts
            // entirely.
            if (!string.IsNullOrEmpty(GlobalNote)) return GlobalNote!;
            var parts = new List<string>();
            if (OkCount > 0) parts.Add($"{OkCount} OK");
            if (CrossVariantCount > 0) parts.Add($"{CrossVariantCount} cross-variant");
            if (NoLocalMatchCount > 0) parts.Add($"{NoLocalMatchCount} no local match");
            if (ZeroCount > 0) parts.Add($"{ZeroCount} unresolved (zero)");
            if (SchemaMissingRefCount > 0) parts.Add($"{SchemaMissingRefCount} missing texture ref(s)");
            if (SchemaMissingScalarCount > 0) parts.Add($"{SchemaMissingScalarCount} missing scalar(s)");
            if (UppercaseDdsFiles.Count > 0) parts.Add($"{UppercaseDdsFiles.Count} uppercase .DDS file(s)");
            if (OrphanFiles.Count > 0) parts.Add($"{OrphanFiles.Count} orphan file(s)");
            // Only nonzero categories are listed; the fallback message appears only when there are
            // no entries and every other list is empty too.
            return parts.Count == 0 ? "No @ref properties to audit." : "Audit: " + string.Join(", ", parts);
        }
    }
}
