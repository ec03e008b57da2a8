using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Google.FlatBuffers;
using MaterialEditor.Models;

namespace MaterialEditor.Services
{
    public partial class JmtlFileService
    {
        private static void RdUvChild(Fb fb, int t, VTbl v, int fi,
            MtlMaterial m, string xn, string yn)
        {
            if (!v.Has(fi)) return;
            float vx = 0, vy = 0; bool has = false;
            int cp = t + v.Off(fi);
            if (cp + 4 <= fb.Len)
            {
                uint co = fb.U32(cp);
                // Offsets of 100000 or more, and 0, are treated as invalid. In that case the child
                // is read as absent, or for RGBA as all zeros.
                if (co > 0 && co < 100000)
                {
                    int ct = cp + (int)co; var cv = fb.TryVT(ct);
                    if (cv != null)
                    {
                        if (cv.Has(0) && ct + cv.Off(0) + 4 <= fb.Len) { vx = fb.F32(ct + cv.Off(0)); has = true; }
                        if (cv.Has(1) && ct + cv.Off(1) + 4 <= fb.Len) { vy = fb.F32(ct + cv.Off(1)); has = true; }
                    }
                }
            }
            // No UV pair is added unless at least one component was read; a missing component
            // defaults to 0.
            if (!has) return;
            Add(m, xn, MtlPropertyType.Float, vx);
            Add(m, yn, MtlPropertyType.Float, vy);
        }


        private static void RdGlowChild(Fb fb, int t, VTbl v, int fi,
            MtlMaterial m, string n)
        {
            if (!v.Has(fi)) return;
            float[] g = new float[4]; bool has = false;
            int cp = t + v.Off(fi);
            if (cp + 4 <= fb.Len)
            {
                uint co = fb.U32(cp);
                if (co > 0 && co < 100000)
                {
                    int ct = cp + (int)co; var cv = fb.TryVT(ct);
                    if (cv != null) for (int k = 0; k < 4 && k < cv.Count; k++)
                    {
                        if (cv.Has(k) && ct + cv.Off(k) + 4 <= fb.Len)
                        { g[k] = fb.F32(ct + cv.Off(k)); has = true; }
                    }
                }
            }
            // Components that are absent stay at 0; the property is added only when at least one
            // component was present.
            if (!has) return;
            Add(m, n, MtlPropertyType.Vec4, g);
        }

        private static void RdRgbaChild(Fb fb, int t, VTbl v, int fi,
            MtlMaterial m, string n)
        {
            if (!v.Has(fi)) return;
            float[] g = new float[4];
            int cp = t + v.Off(fi);
            if (cp + 4 <= fb.Len)
            {
                uint co = fb.U32(cp);
                if (co > 0 && co < 100000)
                {
                    int ct = cp + (int)co; var cv = fb.TryVT(ct);
                    if (cv != null) for (int k = 0; k < 4 && k < cv.Count; k++)
                        if (cv.Has(k) && ct + cv.Off(k) < fb.Len)
                            g[k] = fb.U8(ct + cv.Off(k)) / 255f;
                }
            }
            // Unlike the UV and glow readers, this adds the property even when nothing was read,
            // which gives an all-zero Vec4.
            Add(m, n, MtlPropertyType.Vec4, g);
        }
        private static void Add(MtlMaterial m, string n, MtlPropertyType t, object val)
        {
            m.Properties.Add(new MtlPropertyValue
            {
                Name = n, Type = t, Value = val,
                OriginalValue = val is float[] arr ? arr.Clone() : val
            });
        }

        internal static string ShaderName(byte t) { switch(t) {
            case 0x01: return "yCh_hairAniso";
            case 0x02: return "yCh_pbrTranslucency";
            case 0x03: return "yCh_emissive";
            case 0x04: return "yCh_glass";
            case 0x05: return "yCh_hologram";
            case 0x06: return "yCh_movieMask";
            case 0x07: return "yCh_water";
            case 0x08: return "yCh_twoLayer";
            case 0x09: return "yCh_twoLayerBlend";
            case 0x0A: return "yCh_standardPBR";
            case 0x0B: return "yCh_NPChair";
            case 0x0C: return "yLightmapped";
            case 0x12: return "yCh_eye";
            case 0x13: return "yCh_caruncle";
            case 0x14: return "yCh_eye";
            case 0x15: return "yCh_gear";
            case 0x16: return "yCh_hair";
            case 0x17: return "yCh_head";
            case 0x18: return "yCh_head";
            case 0x19: return "yCh_skin";
            case 0x1A: return "yCh_Teeth";
            case 0x1B: return "yCh_fur";
            case 0x1C: return "yCh_hairMesh";
            case 0x1D: return "yCh_shellFur";
            // Unknown type bytes are kept visible as a hex name, for example 0x0E gives
            // "yCh_type0x0E".
            default: return $"yCh_type0x{t:X2}";
        }}


        /// <summary>The type bytes of the shader table below (ShaderName / TemplateName).</summary>
        internal static readonly byte[] Known2K26Types =
            { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C,
              0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C, 0x1D };

        internal static string TemplateName(byte t) { switch(t) {
            case 0x01: return "Anisotropic";
            case 0x02: return "Translucency";
            case 0x03: return "Illumination";
            case 0x04: return "Refraction";
            case 0x05: return "MultiScroll";
            case 0x06: return "Movie_Mask";
            case 0x07: return "Water";
            case 0x08: return "TwoLayer_Base";
            case 0x09: return "TwoLayer_Blend";
            case 0x0A: return "Normal";
            case 0x0B: return "NPC";
            case 0x0C: return "Lightmapped";
            case 0x12: return "Normal";
            case 0x13: return "Caruncle";
            case 0x14: return "Eyelash";
            case 0x15: return "Normal";
            case 0x16: return "NewHair_ColorChanging";
            case 0x17: return "Normal";
            case 0x18: return "Normal";
            case 0x19: return "Normal";
            case 0x1A: return "Normal";
            case 0x1B: return "Default";
            case 0x1C: return "Default";
            case 0x1D: return "Default";
            // Unknown types fall back to "Normal"; several known types also map to "Normal".
            default: return "Normal";
        }}


        /// <summary>
        /// Strips everything from the first ':' onward in a slot name and
        /// trims the result, so a name like "Name:1" becomes "Name".
        /// </summary>
        public static string SanitizeSlotName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            int colon = name.IndexOf(':');
            // Everything from the first colon onward is removed, so "A:B:C" becomes "A".
            if (colon >= 0) name = name.Substring(0, colon);
            return name.Trim();
        }

        /// <summary>
        /// Resolves the on-disk .jmtl path for a slot name. Tries the exact
        /// filename first, then falls back to a case-insensitive directory
        /// scan, so an existing file with different casing is reused.
        /// </summary>
        private static string ResolveJmtlPath(string jmtlDir, string slotName)
        {
            string exact = Path.Combine(jmtlDir, slotName + ".jmtl");
            // If the folder does not exist yet, the exact path is returned without enumerating it.
            if (!Directory.Exists(jmtlDir)) return exact;
            if (File.Exists(exact)) return exact;

            string targetCi = slotName + ".jmtl";
            foreach (var f in Directory.EnumerateFiles(jmtlDir, "*.jmtl"))
            {
                if (string.Equals(Path.GetFileName(f), targetCi,
                                  StringComparison.OrdinalIgnoreCase))
                    return f;
            }
            return exact;
        }

        /// <summary>
        /// Case-insensitive existence check for a slot's on-disk JMTL file.
        /// Returns true if "&lt;jmtlDir&gt;/&lt;slotName&gt;.jmtl" exists,
        /// matching the file name without regard to case.
        /// </summary>
        private static bool JmtlExistsAnyCase(string jmtlDir, string slotName)
        {
            if (string.IsNullOrEmpty(jmtlDir) || string.IsNullOrEmpty(slotName))
                return false;
            if (!Directory.Exists(jmtlDir)) return false;

            string exact = Path.Combine(jmtlDir, slotName + ".jmtl");
            if (File.Exists(exact)) return true;

            string targetCi = slotName + ".jmtl";
            foreach (var f in Directory.EnumerateFiles(jmtlDir, "*.jmtl"))
            {
                if (string.Equals(Path.GetFileName(f), targetCi,
                                  StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        #region Public API
        public void WriteDirectory(MtlFile file, string mtlsPath)
        {
            // Strip ":N" suffixes from slot names before building anything
            // that depends on them.
            foreach (var m in file.Materials)
                m.Name = SanitizeSlotName(m.Name);

            string dir = Path.GetDirectoryName(mtlsPath)!;
            string jmtlDir = file.JmtlSourceDir
                ?? Path.Combine(dir, "Materials");
            Directory.CreateDirectory(jmtlDir);

            // Auto-fill @ref slots based on which textures actually exist on disk.
            TextureRefService.SyncMaterialRefs(file.Materials, mtlsPath, jmtlDir: jmtlDir);

            bool isCharacter = TextureRefService.IsCharacterPath(mtlsPath);

            // Phase 1: Build + verify every material's JMTL, then write them.
            var pending = new List<(string Path, byte[] Bytes)>(file.Materials.Count);
            // Names are compared case-insensitively, so a file on disk whose name differs only in
            // case from a written slot is kept, not deleted, in Phase 2.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mat in file.Materials)
            {
                string jp = ResolveJmtlPath(jmtlDir, mat.Name);
                byte[] jb = BuildJmtl(mat, isCharacter);
                if (EnableBuildVerification)
                    VerifyBuiltBytes(jb, mat, jp);
                pending.Add((jp, jb));
                written.Add(Path.GetFileName(jp));
            }
            // All materials are built and verified before any file is written, so a verification
            // failure leaves the existing JMTLs untouched.
            foreach (var w in pending)
                File.WriteAllBytes(w.Path, w.Bytes);

            // Phase 2: Delete leftover JMTLs
            foreach (var f in Directory.GetFiles(jmtlDir, "*.jmtl"))
            {
                // Any .jmtl in the folder that no current slot resolves to is deleted, including
                // files created by hand.
                if (!written.Contains(Path.GetFileName(f)))
                    File.Delete(f);
            }

            // Phase 3: Sync TOC hashes
            // If computing from the path changed nothing and every hash is
            // still zero, fall back to importing them from the reference
            // .mtls (or the target .mtls if it already exists).
            file.SyncTocHashesFromMaterials();
            int diskComputed = ComputeTocHashesFromPath(file, mtlsPath);
            // The fallback import runs only when the path rules changed nothing and no non-zero
            // hash is left, so hashes that were just computed are never overwritten by the import.
            bool allZero = diskComputed == 0
                && (file.TocEntryHashes.Count == 0
                    || file.TocEntryHashes.All(h => h == 0UL));
            if (allZero)
            {
                string? refMtlsPath = file.ReferenceMtlsPath;
                // When no reference path is set, the existing target .mtls is read before
                // WriteHollowMtls overwrites it, which keeps the hashes it held before.
                if (string.IsNullOrEmpty(refMtlsPath) && File.Exists(mtlsPath))
                    refMtlsPath = mtlsPath;
                if (!string.IsNullOrEmpty(refMtlsPath) && File.Exists(refMtlsPath))
                {
                    // A reference file that cannot be read leaves the hashes as they are instead
                    // of failing the whole save; by this point the JMTLs are already on disk.
                    try { ImportTocHashesFrom(file, refMtlsPath); }
                    catch { }
                }
            }

            // Phase 4: Write the .mtls cross-reference
            WriteHollowMtls(file, mtlsPath);
            // The directory is stored only after a successful save, so a later save resolves the
            // same folder.
            file.JmtlSourceDir = jmtlDir;
        }

        /// <summary>
        /// For yCh_head and yCh_skin materials, adds null (0) facepaint@ref and
        /// g_facepaintNrm@ref slots when a facepaint texture is available but
        /// the material does not reference it yet.
        /// </summary>
private static void EnsureFacepaintFeatureActivation(MtlFile file, string mtlsPath)
{
    string? modelDir = Path.GetDirectoryName(mtlsPath);
    if (string.IsNullOrEmpty(modelDir)) return;

    foreach (var m in file.Materials)
    {
        if (!string.Equals(m.Shader, "yCh_head", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(m.Shader, "yCh_skin", StringComparison.OrdinalIgnoreCase))
        {
            continue;
        }

        bool hasFacepaintRef = m.Properties.Any(p => string.Equals(p.Name, "facepaint@ref", StringComparison.Ordinal));
        bool hasFacepaintNrmRef = m.Properties.Any(p => string.Equals(p.Name, "g_facepaintNrm@ref", StringComparison.Ordinal));

        if (hasFacepaintRef)
        {
            // The facepaint texture is referenced. If the companion normal slot is missing, add a null one.
            if (!hasFacepaintNrmRef)
            {
                // The normal slot is added only when the facepaint texture exists and has a
                // normal. The out value is read only when the call returns true.
                if (DetectFacepaintTexture(modelDir!, out bool hasNrm) && hasNrm)
                {
                    m.Properties.Add(new MtlPropertyValue { Name = "g_facepaintNrm@ref", Type = MtlPropertyType.Hash, Value = 0UL });
                }
            }
        }
        else
        {
            // The facepaint texture is not referenced: add the slot with a '0' (null) reference.
            if (DetectFacepaintTexture(modelDir!, out bool hasNrm))
            {
                m.Properties.Add(new MtlPropertyValue { Name = "facepaint@ref", Type = MtlPropertyType.Hash, Value = 0UL });
                
                // The face normal is a companion slot; add it with a '0' reference too when a normal exists.
                if (hasNrm && !hasFacepaintNrmRef)
                {
                    m.Properties.Add(new MtlPropertyValue { Name = "g_facepaintNrm@ref", Type = MtlPropertyType.Hash, Value = 0UL });
                }
            }
        }
    }
}

        /// <summary>
        /// Adds the Hash "@ref" slots from the shader's minimum JMTL baseline
        /// that a material is still missing.
        /// </summary>
        private static void EnsureBaselineRefSlots(MtlFile file)
        {
            foreach (var m in file.Materials)
            {
                if (string.IsNullOrEmpty(m.Shader) || string.IsNullOrEmpty(m.TemplateType))
                    continue;

                foreach (var (name, type, defaultValue) in
                    ShaderDatabaseService.GetMinimumJmtlBaseline(
                        m.Shader, m.TemplateType))
                {
                    // Only Hash "@ref" entries that are not present yet are added.
                    if (type != MtlPropertyType.Hash) continue;
                    if (!name.EndsWith("@ref", StringComparison.Ordinal)) continue;
                    if (m.Properties.Any(p => string.Equals(
                        p.Name, name, StringComparison.Ordinal)))
                        continue;

                    m.Properties.Add(new MtlPropertyValue
                    {
                        Name = name,
                        Type = MtlPropertyType.Hash,
                        Value = defaultValue is ulong u ? u : 0UL,
                    });
                }
            }
        }

/// <summary>
/// Bake-mode rewrite of the JMTLs and the .mtls cross-reference.
///
/// Unlike <see cref="WriteDirectory"/>, texture refs are synced against the
/// vanilla databases and the TOC hashes are resolved by
/// <see cref="ResolveBakeTimeTocHashes"/>, which keeps vanilla and
/// mod-local entries and rewrites the rest to the computed path.
/// </summary>
public void WriteDirectoryBake(
    MtlFile file,
    string mtlsPath,
    JmtlHashDb vanillaDb,
    Dictionary<ulong, string>? localModDb,
    List<BakeDecision>? report = null,
    TextureHashDb? vanillaTexDb = null)
{
    
    foreach (var m in file.Materials)
        m.Name = SanitizeSlotName(m.Name);

    string dir = Path.GetDirectoryName(mtlsPath)!;
    string jmtlDir = file.JmtlSourceDir ?? Path.Combine(dir, "Materials");
    Directory.CreateDirectory(jmtlDir);

    TextureRefService.SyncMaterialRefsBakeMode(
        file.Materials, mtlsPath, vanillaDb, vanillaTexDb, report, jmtlDir);

    bool isCharacter = TextureRefService.IsCharacterPath(mtlsPath);

    // Phase 1: Build JMTLs — parallel per-material when there is more
    // than one slot, sequential for a single slot.
    int n = file.Materials.Count;
    var pendingArr = new (string Path, byte[] Bytes)[n];
    var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    if (n > 1)
    {
        System.Threading.Tasks.Parallel.For(0, n,
            i =>
            {
                var mat = file.Materials[i];
                string jp = ResolveJmtlPath(jmtlDir, mat.Name);
                byte[] jb = BuildJmtl(mat, isCharacter);
                if (EnableBuildVerification)
                    VerifyBuiltBytes(jb, mat, jp);
                // Each worker writes only to its own index i, so the shared array needs no lock.
                // The `written` set is a plain HashSet and is filled afterwards on a single
                // thread.
                pendingArr[i] = (jp, jb);
            });
    }
    else if (n == 1)
    {
        var mat = file.Materials[0];
        string jp = ResolveJmtlPath(jmtlDir, mat.Name);
        byte[] jb = BuildJmtl(mat, isCharacter);
        if (EnableBuildVerification)
            VerifyBuiltBytes(jb, mat, jp);
        pendingArr[0] = (jp, jb);
    }

    // Fill the `written` set in slot order (cheap, serial).
    for (int i = 0; i < n; i++)
    {
        var w = pendingArr[i];
        written.Add(Path.GetFileName(w.Path));
    }

    // Phase 1.5: Write JMTLs — parallel for multi-slot bodies
    if (n > 1)
    {
        // This writes files in parallel, one write per path: when two slots resolve to the same
        // path, only the later slot is written, as the sequential loop in WriteDirectory leaves it.
        System.Threading.Tasks.Parallel.ForEach(pendingArr.GroupBy(w => w.Path).Select(g => g.Last()),
            w => File.WriteAllBytes(w.Path, w.Bytes));
    }
    else if (n == 1)
    {
        File.WriteAllBytes(pendingArr[0].Path, pendingArr[0].Bytes);
    }

    // Phase 2: Delete leftover JMTLs
    foreach (var f in Directory.GetFiles(jmtlDir, "*.jmtl"))
    {
        if (!written.Contains(Path.GetFileName(f)))
            File.Delete(f);
    }

    // Phase 3: Resolve TOC hashes in memory.
    file.SyncTocHashesFromMaterials();
    ResolveBakeTimeTocHashes(file, mtlsPath, vanillaDb, localModDb, report);

    // Phase 4: Write the .mtls cross-reference
    WriteHollowMtls(file, mtlsPath);
    file.JmtlSourceDir = jmtlDir;
}

/// <summary>
/// Bake-time TOC hash resolver. Compares each slot's TOC hash with the hash
/// of its relative JMTL path under the mod root:
/// an empty hash (0 or upper 32 bits zero) is rewritten to the computed hash;
/// under Characters/ with the JMTL on disk, the computed hash is used;
/// a hash equal to the computed one, or found in the local mod db, is kept as local;
/// a hash found in the vanilla db is kept as vanilla;
/// without a vanilla db, unknown hashes stay unchanged; otherwise they are
/// rewritten to the computed hash. Returns the number of rewritten slots.
/// </summary>
public static int ResolveBakeTimeTocHashes(
    MtlFile file,
    string mtlsPath,
    JmtlHashDb vanillaDb,
    Dictionary<ulong, string>? localModDb,
    List<BakeDecision>? report = null)
{
    if (file.Materials.Count == 0 || string.IsNullOrEmpty(mtlsPath))
        return 0;

    string? modRoot = TextureRefService.AutoDetectModRoot(mtlsPath);
    if (modRoot == null)
        return 0;

    string fileNorm = (Path.GetDirectoryName(Path.GetFullPath(mtlsPath))
        ?.Replace('\\', '/') ?? "");
    string modNorm = Path.GetFullPath(modRoot).Replace('\\', '/');
    if (!modNorm.EndsWith("/")) modNorm += "/";

    // If the .mtls lies outside the detected mod root, no relative path can be formed, so nothing
    // is resolved and 0 is returned.
    if (!fileNorm.StartsWith(modNorm, StringComparison.OrdinalIgnoreCase))
        return 0;

    string relativeDir = fileNorm[modNorm.Length..];

    // Character path detection.
    bool isCharacterPath =
        relativeDir.StartsWith("Characters/", StringComparison.OrdinalIgnoreCase)
        || relativeDir.Equals("Characters", StringComparison.OrdinalIgnoreCase);

    string bakeDir = Path.GetDirectoryName(mtlsPath) ?? "";
    string actualJmtlDir = !string.IsNullOrEmpty(file.JmtlSourceDir)
        ? file.JmtlSourceDir
        : Path.Combine(bakeDir, "Materials");
    // TrimEnd removes a trailing separator so that GetFileName returns the folder name rather than
    // an empty string.
    string jmtlFolderName = Path.GetFileName(actualJmtlDir.TrimEnd('/', '\\'));
    if (string.IsNullOrEmpty(jmtlFolderName))
        jmtlFolderName = "Materials";

    // Pads with zeros so that every material has a TOC slot; a padded slot is then treated as
    // empty and gets the computed hash.
    while (file.TocEntryHashes.Count < file.Materials.Count)
        file.TocEntryHashes.Add(0UL);

    int rewritten = 0;

    for (int i = 0; i < file.Materials.Count; i++)
    {
        var mat = file.Materials[i];
        string slotName = SanitizeSlotName(mat.Name);
        string filename = slotName + ".jmtl";

        // For example, relativeDir "Characters/Foo", folder "Materials" and slot "Body" give
        // "Characters/Foo/Materials/Body.jmtl", and the lower-case FNV-1a hash of that string is
        // the computed hash.
        string fullRel = string.IsNullOrEmpty(relativeDir)
            ? $"{jmtlFolderName}/{filename}"
            : $"{relativeDir}/{jmtlFolderName}/{filename}";

        ulong computed = TextureRefService.ComputeFnv1aLower(fullRel);
        ulong cur = file.TocEntryHashes[i];
        // A hash is treated as empty when its upper 32 bits are zero; for example
        // 0x00000000_1234ABCD is empty, while 0x00000001_00000000 is not.
        bool isEmpty = cur == 0UL || (cur >> 32) == 0UL;

        string status;
        string winningPath = "";
        ulong resolved;

        if (isEmpty)
        {
            resolved = computed;
            status = "rewritten";
            winningPath = fullRel;
            rewritten++;
        }
        // Character paths with the slot's JMTL on disk always use the
        // computed Characters/.../<folder>/<slot>.jmtl path.
        else if (isCharacterPath && JmtlExistsAnyCase(actualJmtlDir, slotName))
        {
            resolved = computed;
            // On a character path the computed hash replaces the current one even if the current
            // value is a vanilla or local-db hash. It counts as a rewrite only when the value
            // actually changes.
            status = cur == computed ? "local" : "rewritten";
            winningPath = fullRel;
            if (cur != computed) rewritten++;
        }
        else if (cur == computed)
        {
            resolved = cur;
            status = "local";
            winningPath = fullRel;
        }
        else
        {
            // The local db is checked before the vanilla db, so a hash found in both is reported
            // as "local" with the mod's own path.
            if (localModDb != null &&
                localModDb.TryGetValue(cur, out var localWin))
            {
                resolved = cur;
                status = "local";
                winningPath = localWin;
            }
            else if (vanillaDb != null && vanillaDb.Contains(cur))
            {
                resolved = cur;
                status = "vanilla";
                winningPath = vanillaDb.ResolvePath(cur) ?? "";
            }
            else
            {
                // Without a vanilla db there is no way to tell an unknown hash apart from a
                // vanilla one, so the hash is left as it is instead of being overwritten.
                if (vanillaDb == null)
                {
                    resolved = cur;
                    status = "unchanged";
                }
                else
                {
                    resolved = computed;
                    status = "rewritten";
                    winningPath = fullRel;
                    rewritten++;
                }
            }
        }

        file.TocEntryHashes[i] = resolved;

        report?.Add(new BakeDecision(
            slotName, "TOC", cur, resolved, status, winningPath));
    }

    return rewritten;
}               

/// <summary>
/// Builds a lower-case FNV-1a → relative-path map from every local .jmtl and .mtls
/// file under modRoot, to recognise TOC entries that reference local mod files.
/// </summary>
public static Dictionary<ulong, string> BuildLocalModJmtlDb(string? modRoot)
{
    var db = new Dictionary<ulong, string>();
    if (string.IsNullOrEmpty(modRoot) || !Directory.Exists(modRoot))
        return db;

    try
    {
        string modNorm = Path.GetFullPath(modRoot).Replace('\\', '/');
        if (!modNorm.EndsWith("/")) modNorm += "/";

        foreach (var pattern in new[] { "*.jmtl", "*.mtls" })
        {
            // An unreadable subfolder is skipped instead of ending the walk.
            foreach (var path in Directory.EnumerateFiles(
                         modRoot, pattern, new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
            {
                string fullNorm = Path.GetFullPath(path).Replace('\\', '/');
                if (!fullNorm.StartsWith(modNorm, StringComparison.OrdinalIgnoreCase))
                    continue;
                string rel = fullNorm[modNorm.Length..];
                ulong hash = TextureRefService.ComputeFnv1aLower(rel);
                // When two paths share a hash, the later file enumerated replaces the earlier
                // path.
                db[hash] = rel;
            }
        }
    }
    catch { }
    return db;
}

public static int ComputeTocHashesFromPath(MtlFile file, string mtlsPath)
{
    if (file.Materials.Count == 0 || string.IsNullOrEmpty(mtlsPath))
        return 0;

    string? modRoot = TextureRefService.AutoDetectModRoot(mtlsPath);
    if (modRoot == null)
        return 0;

    string fileDir = Path.GetDirectoryName(Path.GetFullPath(mtlsPath))?.Replace('\\', '/') ?? "";
    string modRootNorm = Path.GetFullPath(modRoot).Replace('\\', '/');
    if (!modRootNorm.EndsWith("/")) modRootNorm += "/";

    if (!fileDir.StartsWith(modRootNorm, StringComparison.OrdinalIgnoreCase))
        return 0;

    string relativeDir = fileDir[modRootNorm.Length..];

    // The character rule only applies when the file already had a JMTL source directory before
    // this save, meaning a Materials section was loaded.
    bool hadMaterialsSection = file.JmtlSourceDir != null;
    // Character path detection.
    bool isCharacterPath =
        relativeDir.StartsWith("Characters/", StringComparison.OrdinalIgnoreCase)
        || relativeDir.Equals("Characters", StringComparison.OrdinalIgnoreCase);
    string mtlsDir = Path.GetDirectoryName(mtlsPath) ?? "";
    string actualJmtlDir = !string.IsNullOrEmpty(file.JmtlSourceDir)
        ? file.JmtlSourceDir
        : Path.Combine(mtlsDir, "Materials");
    string jmtlFolderName = Path.GetFileName(actualJmtlDir.TrimEnd('/', '\\'));
    if (string.IsNullOrEmpty(jmtlFolderName))
        jmtlFolderName = "Materials";

    // Pad the hash list to match materials
    while (file.TocEntryHashes.Count < file.Materials.Count)
        file.TocEntryHashes.Add(0UL);

    int updated = 0;
    for (int i = 0; i < file.Materials.Count; i++)
    {
        var mat = file.Materials[i];
        ulong cur = file.TocEntryHashes[i];

        // Key logic: If we have an explicit linked path, ALWAYS honor it,
        // even if the physical file isn't on disk yet.
        if (!string.IsNullOrEmpty(mat.LinkedJmtlPath))
        {
            // A linked path always wins, even over the character rule, and is hashed as given
            // without the mod-relative prefix.
            ulong expected = TextureRefService.ComputeFnv1aLower(mat.LinkedJmtlPath);
            if (cur != expected)
            {
                file.TocEntryHashes[i] = expected;
                updated++;
            }
            continue;
        }

        // Character rule: if the slot's JMTL exists in the materials folder,
        // the expected TOC hash is <relativeDir>/<jmtlFolderName>/<slot>.jmtl.
        if (isCharacterPath && hadMaterialsSection)
        {
            string slotName = SanitizeSlotName(mat.Name);
            if (JmtlExistsAnyCase(actualJmtlDir, slotName))
            {
                string exactRel = $"{relativeDir}/{jmtlFolderName}/{slotName}.jmtl";
                ulong expected = TextureRefService.ComputeFnv1aLower(exactRel);
                if (cur == expected) continue;
                file.TocEntryHashes[i] = expected;
                updated++;
                continue;
            }
        }

        // Clear non-zero hashes whose upper 32 bits are zero.
        if (cur != 0UL && (cur >> 32) == 0UL)
        {
            file.TocEntryHashes[i] = 0UL;
            updated++;
        }
    }

    return updated;
}

/// <summary>
/// Pulls TOC hashes from another .mtls (e.g. a vanilla reference) matched by
/// slot name after SanitizeSlotName. Returns how many rows were filled.
/// </summary>
public static int ImportTocHashesFrom(MtlFile file, string referenceMtlsPath)
{
    var svc = new MtlFileService();
    var refFile = svc.ReadFile(referenceMtlsPath);
    if (refFile.TocEntryHashes.Count == 0 ||
        refFile.TocEntryHashes.All(h => h == 0UL))
        return 0;

    // Slot names are read in order from the reference's GlobalStringTable
    // (NUL-separated); the i-th name pairs with the i-th TOC hash.
    var strings = new List<string>();
    if (refFile.GlobalStringTable != null && refFile.GlobalStringTable.Length > 0)
    {
        byte[] data = refFile.GlobalStringTable;
        int start = 0;
        // The loop runs up to and including data.Length so that a last name without a trailing NUL
        // is still collected. Empty runs between NULs are skipped, which shifts the pairing of
        // later names with hashes.
        for (int p = 0; p <= data.Length; p++)
        {
            if (p == data.Length || data[p] == 0)
            {
                if (p > start)
                    strings.Add(System.Text.Encoding.ASCII.GetString(data, start, p - start));
                start = p + 1;
            }
        }
    }

    // Fallback: if the string table is empty, use the reference's
    // material names by position.
    if (strings.Count == 0)
    {
        strings = refFile.Materials.Select(m => m.Name ?? "").ToList();
    }

    var map = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
    // Only indices present in both lists are paired; extra names or hashes are ignored.
    int limit = Math.Min(strings.Count, refFile.TocEntryHashes.Count);
    for (int i = 0; i < limit; i++)
    {
        var key = SanitizeSlotName(strings[i]);
        if (!string.IsNullOrEmpty(key) && refFile.TocEntryHashes[i] != 0UL)
            map[key] = refFile.TocEntryHashes[i];
    }

    while (file.TocEntryHashes.Count < file.Materials.Count)
        file.TocEntryHashes.Add(0UL);

    int filled = 0;
    for (int i = 0; i < file.Materials.Count; i++)
    {
        var slot = SanitizeSlotName(file.Materials[i].Name);
        if (map.TryGetValue(slot, out var h))
        {
            file.TocEntryHashes[i] = h;
            filled++;
        }
    }
    return filled;
}
        #endregion

        #region MTLS cross-reference writer
        private void WriteHollowMtls(MtlFile file, string path)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            // Name table: NUL-terminated slot names, recording each name's offset.
            using var names = new MemoryStream();
            var nameOffsets = new List<ushort>();
            foreach (var m in file.Materials)
            {
                // Offsets are stored as ushort, so they stay correct only while the name blob is
                // under 65536 bytes; past that the cast wraps around without any error.
                nameOffsets.Add((ushort)names.Position);
                // ASCII encoding replaces any non-ASCII character with '?', so the names written
                // here can differ from the in-memory names used to work out path hashes.
                names.Write(System.Text.Encoding.ASCII.GetBytes(m.Name));
                names.WriteByte(0);
            }
            byte[] nameBlob = names.ToArray();
            WriteMtlsHeader(bw, MtlFile.VERSION_V6, nameBlob, nameOffsets, file);

            // One empty "MTL!" record per material.
            foreach (var m in file.Materials)
            {
                // Each record is the 4-byte "MTL!" magic, 4, 1 and 24 zero bytes, so every
                // material adds exactly 36 bytes and a reader can step through the records by that
                // fixed size.
                bw.Write(MtlFile.MAGIC_MTL);
                bw.Write(MtlFile.MTL_VERSION_V4);
                bw.Write(MtlFileService.KindHollow);
                bw.Write(new byte[24]);
            }

            File.WriteAllBytes(path, ms.ToArray());
        }

        /// <summary>
        /// The head of a .mtls: magic, version, the name table, one TOC hash and one name offset per
        /// slot, each part padded to 4 bytes. MtlFileService writes its inline files' head with it too.
        /// </summary>
        internal static void WriteMtlsHeader(BinaryWriter bw, uint version, byte[] nameBlob, List<ushort> nameOffsets, MtlFile file)
        {
            var ms = bw.BaseStream;
            bw.Write(MtlFile.MAGIC_MTLS);
            bw.Write(version);
            bw.Write(nameBlob.Length);
            bw.Write(nameBlob);
            while (ms.Position % 4 != 0) bw.Write((byte)0);

            // TOC hashes, one per slot (0 where none is known).
            bw.Write(file.Materials.Count);
            for (int i = 0; i < file.Materials.Count; i++)
            {
                // Slots that have no TOC entry are written as 0, so the hash array always has
                // exactly one entry per material, even when TocEntryHashes is shorter.
                ulong h = i < file.TocEntryHashes.Count ? file.TocEntryHashes[i] : 0UL;
                bw.Write(h);
            }

            foreach (var u in nameOffsets)
                bw.Write(u);
            while (ms.Position % 4 != 0) bw.Write((byte)0);
        }
        #endregion
    }
}
