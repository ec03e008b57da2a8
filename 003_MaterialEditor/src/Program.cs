/*
 * Command-line tool that reads material files and writes them back, either as-is or "baked"
 * against a JMTL hash DB. Main picks a mode from the first argument: plain sync, bake,
 * reference-hash import, hash-root computation, a line-based pipe protocol, or a JSON dump. Most
 * modes end in SyncFile. SyncFile reads the file with MtlFileService, merges the companion JMTL
 * folder when JmtlSourceDir is set, and then chooses a normal or bake write depending on whether a
 * JMTL DB was given. In pipe mode the texture DB, JMTL DB, report path and a local mod DB persist
 * across input lines; the local mod DB is cached per mod root through ref parameters. Bake
 * decisions are appended to a tab-separated report file.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using MaterialEditor.Services;
using MaterialEditor.Models;

namespace MaterialEditor
{
    class MtlSyncProgram
    {
        /// <summary>
        /// Exit codes are 0 for success, 1 when loading or processing throws, and 2 when a path is
        /// missing or the arguments match no mode.
        /// </summary>
        static int Main(string[] args)
        {
            // Convert single file: MtlSync <file>
            if (args.Length >= 1 && args[0] != "--pipe" && args[0] != "--dump" && args[0] != "--ref" && args[0] != "--hash-root" && args[0] != "--bake")
            {
                // Any first argument that is not one of the listed flags is treated as a file
                // path. A recognised flag with too few arguments, such as "--bake" alone, falls
                // through to the final return 2.
                return SyncFile(args[0]);
            }

            // Bake mode: --bake <jmtldb> <target> [--report <path>] [--verify]
            if (args.Length >= 3 && args[0] == "--bake")
            {
                string jmtlDbPath = args[1];
                string bakeTarget = args[2];
                string? reportPath = null;
                // The bound stops one short of the end so "--report" always has a value after it;
                // if the flag is repeated, the last value wins.
                for (int i = 3; i < args.Length - 1; i++)
                {
                    if (args[i] == "--report") reportPath = args[i + 1];
                }
                // Optional build verification
                for (int i = 3; i < args.Length; i++)
                {
                    // This sets a static flag on JmtlFileService, so it affects every later write
                    // in the process, not just this file.
                    if (args[i] == "--verify") JmtlFileService.EnableBuildVerification = true;
                }
                if (!File.Exists(jmtlDbPath))
                {
                    Console.Error.WriteLine($"JMTL DB not found: {jmtlDbPath}");
                    return 2;
                }
                if (!File.Exists(bakeTarget))
                {
                    Console.Error.WriteLine($"Target not found: {bakeTarget}");
                    return 2;
                }
                JmtlHashDb jmtlDb;
                try { jmtlDb = JmtlHashDb.LoadFromFile(jmtlDbPath); }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"JMTL DB load failed: {e.Message}");
                    return 1;
                }
                if (!string.IsNullOrEmpty(reportPath))
                {
                    // The header is written only when the report is missing or empty, so repeated
                    // runs that append to one report keep a single header.
                    if (!File.Exists(reportPath) || new FileInfo(reportPath).Length == 0)
                        File.WriteAllText(reportPath, "# MtlSync bake report v2 — file\tslot\tfield\told_hash\tnew_hash\treason\ttarget\told_path\taction\tvariant\tintent\n");
                }
                // The cache starts null, so SyncFile builds the local mod DB from the detected mod
                // root on its first call.
                Dictionary<ulong, string>? bakeModDb = null;
                string? bakeCachedRoot = null;
                return SyncFile(bakeTarget, null, jmtlDb, ref bakeModDb, ref bakeCachedRoot, reportPath);
            }

            // Reference mode: MtlSync --ref <source.mtl/.mtlbnk> <target.mtl>
            // Imports TOC entry hashes from source for matching mods
            if (args.Length >= 3 && args[0] == "--ref")
            {
                string refPath = args[1];
                string target = args[2];
                if (!File.Exists(refPath))
                {
                    Console.Error.WriteLine($"Reference not found: {refPath}");
                    return 2;
                }
                return SyncFileWithRef(target, refPath);
            }

            // Hash-root mode: MtlSync --hash-root <gamedata_root> <file>
            // Computes TOC hashes from paths relative to game root
            if (args.Length >= 3 && args[0] == "--hash-root")
            {
                string gameRoot = args[1];
                return SyncFileWithHashRoot(args[2], gameRoot);
            }

            // Pipe mode
            if (args.Length >= 1 && args[0] == "--pipe")
            {
                // READY is the handshake for the driving process. Every command below answers with
                // exactly one line and flushes, so the caller can read replies in lockstep.
                Console.WriteLine("READY");
                Console.Out.Flush();

                TextureHashDb? texDb = null;
                JmtlHashDb? jmtlDb = null;
                string? reportPath = null;
                Dictionary<ulong, string>? modJmtlDb = null;
                string? cachedModRoot = null;

                string? line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    // A blank line ends the session just like DONE. The mode then returns 0
                    // whatever the per-file results were.
                    if (line == "DONE" || string.IsNullOrEmpty(line)) break;

                    // Commands
                    if (line.StartsWith("TEXDB:"))
                    {
                        // Substring(6) drops the six-character "TEXDB:" prefix; the JMTLDB and
                        // REPORT branches drop their seven-character prefixes the same way.
                        string dbPath = line.Substring(6).Trim();
                        if (File.Exists(dbPath))
                        {
                            // If loading throws, the assignment never happens, so any previously
                            // loaded texture DB stays in use.
                            try { texDb = TextureHashDb.LoadFromFile(dbPath); Console.WriteLine($"TEXDB_OK:{texDb.Count}"); }
                            catch { Console.WriteLine("TEXDB_ERR"); }
                        }
                        else Console.WriteLine("TEXDB_NOTFOUND");
                        Console.Out.Flush();
                        continue;
                    }

                    if (line.StartsWith("JMTLDB:"))
                    {
                        string jdbPath = line.Substring(7).Trim();
                        if (File.Exists(jdbPath))
                        {
                            try { jmtlDb = JmtlHashDb.LoadFromFile(jdbPath); Console.WriteLine($"JMTLDB_OK:{jmtlDb.Count}"); }
                            catch { Console.WriteLine("JMTLDB_ERR"); }
                        }
                        else Console.WriteLine("JMTLDB_NOTFOUND");
                        Console.Out.Flush();
                        continue;
                    }

                    if (line.StartsWith("REPORT:"))
                    {
                        // reportPath is set before the header write. On failure it is reset to
                        // null, so later files skip reporting instead of writing to a bad path.
                        reportPath = line.Substring(7).Trim();
                        try
                        {
                            if (!File.Exists(reportPath) || new FileInfo(reportPath).Length == 0)
                                File.WriteAllText(reportPath, "# MtlSync bake report v2 — file\tslot\tfield\told_hash\tnew_hash\treason\ttarget\told_path\taction\tvariant\tintent\n");
                            Console.WriteLine("REPORT_OK");
                        }
                        catch { Console.WriteLine("REPORT_ERR"); reportPath = null; }
                        Console.Out.Flush();
                        continue;
                    }

                    if (line.StartsWith("VERIFY:"))
                    {
                        string val = line.Substring(7).Trim().ToLowerInvariant();
                        // Only "on", "true" or "1" (case-insensitive) enable verification; any
                        // other value, including an empty one, turns it off.
                        bool on = val == "on" || val == "true" || val == "1";
                        JmtlFileService.EnableBuildVerification = on;
                        Console.WriteLine(on ? "VERIFY_ON" : "VERIFY_OFF");
                        Console.Out.Flush();
                        continue;
                    }

                    // File path
                    int result = SyncFile(line, texDb, jmtlDb, ref modJmtlDb, ref cachedModRoot, reportPath);
                    // SyncFile returns 2 for a missing file and 1 for an exception, and both are
                    // reported as ERR.
                    Console.WriteLine(result == 0 ? "OK" : "ERR");
                    Console.Out.Flush();
                }
                return 0;
            }

            // Dump mode: read mtlbnk and output JSON to stdout
            if (args.Length >= 2 && args[0] == "--dump")
            {
                try
                {
                    var filePath = args[1];
                    if (!File.Exists(filePath)) { Console.Error.WriteLine("File not found"); return 1; }

                    var mtlSvc = new MtlFileService();
                    var mtlf = mtlSvc.ReadFile(filePath);

                    // If JMTLS folder exists, merge values
                    if (mtlf.JmtlSourceDir != null)
                    {
                        // A JMTL material whose key matches an mtl material's name replaces that
                        // entry wholesale; its Name is first overwritten with the mtl name.
                        // Materials with no match keep their mtl values.
                        var jmtlSvc = new JmtlFileService();
                        var jmtlMats = jmtlSvc.ReadDirectory(mtlf.JmtlSourceDir);
                        for (int m = 0; m < mtlf.Materials.Count; m++)
                        {
                            var mat = mtlf.Materials[m];
                            if (jmtlMats.TryGetValue(mat.Name, out var j))
                            {
                                j.Name = mat.Name;
                                mtlf.Materials[m] = j;
                            }
                        }
                    }

                    var list = new List<object>();
                    foreach (var mat in mtlf.Materials)
                    {
                        var props = new List<object>();
                        foreach (var p in mat.Properties)
                        {
                            object valObj = FormatJsonValue(p);
                            // Each property is emitted with short keys: n is the name, t is the
                            // type as its numeric byte, tp is the type name, and v is the
                            // formatted value.
                            props.Add(new { n = p.Name, t = (byte)p.Type, tp = p.Type.ToString(), v = valObj });
                        }
                        list.Add(new { name = mat.Name, shader = mat.Shader, tmpl = mat.TemplateType,
                            flags = new { a = mat.Flags.AlphaBlend, t = mat.Flags.AlphaTest, l = mat.Flags.StandardLighting, sv = mat.Flags.VertexShaderOpt },
                            props });
                    }
                    // The whole list goes to stdout as one unindented JSON array on a single line.
                    Console.WriteLine(JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = false }));
                    return 0;
                }
                catch (Exception ex) { Console.Error.WriteLine("ERR:" + ex.Message); return 1; }
            }

            return 2;
        }

        /// <summary>Format property value for JSON dump — native types for Bool/Int/float and vectors</summary>
        static object FormatJsonValue(MtlPropertyValue p)
        {
            // If the runtime value does not match the declared type, the result falls back to 0,
            // 0.0, a zero vector or "0x0". Bools are emitted as ints, floats are rounded to 6
            // decimals, and hashes become 16 uppercase hex digits, so 255 gives
            // "0x00000000000000FF".
            return p.Type switch
            {
                MtlPropertyType.Bool => p.Value is int bv ? bv : 0,
                MtlPropertyType.Int => p.Value is int iv ? iv : 0,
                MtlPropertyType.Float => p.Value is float fv ? Math.Round(fv, 6) : 0d,
                MtlPropertyType.Vec2 => FormatVec(p.Value, 2),
                MtlPropertyType.Vec3 => FormatVec(p.Value, 3),
                MtlPropertyType.Vec4 => FormatVec(p.Value, 4),
                MtlPropertyType.String => p.Value?.ToString() ?? "",
                MtlPropertyType.Hash => p.Value is ulong u ? $"0x{u:X16}" : "0x0",
                _ => p.Value?.ToString() ?? ""
            };
        }

        /// <summary>Format Vec2/3/4 as array of rounded floats</summary>
        static object FormatVec(object? val, int count)
        {
            // The result always has exactly count elements: shorter input is zero-padded and
            // longer input is truncated. For example, [1.5f] with count 3 gives [1.5, 0, 0]. Any
            // value that is not a float[] yields all zeros.
            if (val is float[] arr)
            {
                var result = new double[count];
                for (int i = 0; i < count && i < arr.Length; i++)
                    result[i] = Math.Round(arr[i], 6);
                return result;
            }
            return new double[count];
        }

        /// <summary>
        /// Callers without a texture DB use this overload, which is plain non-bake sync.
        /// </summary>
        static int SyncFile(string filePath) => SyncFile(filePath, null);

        static int SyncFile(string filePath, TextureHashDb? texDb)
        {
            // These locals stand in for the ref cache parameters; without a JMTL DB no local mod
            // DB is built, so nothing needs to persist.
            Dictionary<ulong, string>? dummy = null;
            string? dummyRoot = null;
            return SyncFile(filePath, texDb, null, ref dummy, ref dummyRoot, null);
        }

        /// <summary>
        /// Bake mode is used exactly when jmtlDb is non-null. Without it, the file is merged, its
        /// texture refs are optionally synced, and it is rewritten normally. localModDb and
        /// cachedModRoot are read and updated through ref, so callers can keep the cache between
        /// files.
        /// </summary>
        static int SyncFile(string filePath, TextureHashDb? texDb, JmtlHashDb? jmtlDb, ref Dictionary<ulong, string>? localModDb, ref string? cachedModRoot, string? reportPath)
        {
            // A missing file returns 2 before the try. Every exception after this point is
            // swallowed and returned as 1 without any message.
            if (!File.Exists(filePath)) return 2;
            try
            {
                var mtlSvc = new MtlFileService();
                var mtlf = mtlSvc.ReadFile(filePath);

                // Link jmtl paths for this target
                TextureRefService.PopulateLinkedJmtlPaths(mtlf, filePath);

                bool useJmtlDb = jmtlDb != null;
                // Decisions are collected only when baking and a report path is set; otherwise the
                // write methods receive null.
                List<JmtlFileService.BakeDecision>? bakeDecisions = useJmtlDb && !string.IsNullOrEmpty(reportPath)
                    ? new List<JmtlFileService.BakeDecision>() : null;

                // Local mod JMTL DB, rebuilt when the mod root changes
                if (useJmtlDb)
                {
                    // The DB is rebuilt only when the detected root differs from the cached one.
                    // If no root is detected, whatever DB was cached earlier is passed on
                    // unchanged.
                    var modRoot = TextureRefService.AutoDetectModRoot(filePath);
                    if (!string.IsNullOrEmpty(modRoot) && modRoot != cachedModRoot)
                    {
                        localModDb = JmtlFileService.BuildLocalModJmtlDb(modRoot);
                        cachedModRoot = modRoot;
                    }
                }

                if (mtlf.JmtlSourceDir != null)
                {
                    var jmtlSvc = new JmtlFileService();
                    if (useJmtlDb)
                    {
                        // The warning does not stop the bake; it continues without a texture DB.
                        if (texDb == null && TextureRefService.IsCharacterPath(filePath))
                        {
                            Console.Error.WriteLine("[WARN] Bake without TEXDB on character file: " + filePath);
                            Console.Error.WriteLine("       Cross-character ref detection is disabled. Send TEXDB:<path> before SyncFile for proper sync.");
                        }
                        // The merge runs before the write, so the write sees the merged materials
                        // rather than the values read from the mtl file.
                        mtlf = jmtlSvc.MergeJmtlIntoMtlsForBake(mtlf, mtlf.JmtlSourceDir!);
                        jmtlSvc.WriteDirectoryBake(mtlf, filePath, jmtlDb!, localModDb, bakeDecisions, texDb);
                    }
                    else
                    {
                        // Texture refs are synced against the JMTL folder only when a texture DB
                        // has been loaded; otherwise materials are written exactly as merged.
                        mtlf = jmtlSvc.MergeJmtlIntoMtls(mtlf, mtlf.JmtlSourceDir);
                        if (texDb != null) TextureRefService.SyncMaterialRefs(mtlf.Materials, filePath, texDb, mtlf.JmtlSourceDir);
                        jmtlSvc.WriteDirectory(mtlf, filePath);
                    }
                }
                else if (mtlf.Materials.Count > 0)
                {
                    // A file with no JMTL folder and no materials is not rewritten at all, yet the
                    // method still returns 0.
                    if (useJmtlDb)
                    {
                        mtlSvc.WriteFileBake(mtlf, filePath, jmtlDb!, localModDb, bakeDecisions, texDb);
                    }
                    else
                    {
                        if (texDb != null) TextureRefService.SyncMaterialRefs(mtlf.Materials, filePath, texDb);
                        mtlSvc.WriteFile(mtlf, filePath);
                    }
                }

                // Write per-file bake report lines
                if (bakeDecisions != null && bakeDecisions.Count > 0 && !string.IsNullOrEmpty(reportPath))
                {
                    // Errors while writing the report are swallowed so they cannot turn a
                    // successful sync into a failure.
                    try
                    {
                        using (var sw = new StreamWriter(reportPath!, append: true))
                        {
                            string relFile;
                            try
                            {
                                // The report names files relative to the mod root. For example,
                                // root "C:\Mods\A" becomes "C:/Mods/A/", and file
                                // "C:\Mods\A\chars\x.mtl" is recorded as "chars/x.mtl". A file
                                // outside the root, or any error here, falls back to the bare file
                                // name.
                                var cachedRoot = cachedModRoot ?? TextureRefService.AutoDetectModRoot(filePath);
                                if (!string.IsNullOrEmpty(cachedRoot))
                                {
                                    string full = Path.GetFullPath(cachedRoot).Replace('\\', '/');
                                    // The trailing slash stops a root such as "/Mods/A" from
                                    // matching files under "/Mods/AB".
                                    if (!full.EndsWith("/")) full += "/";
                                    string fullFile = Path.GetFullPath(filePath).Replace('\\', '/');
                                    // The prefix check ignores case, so differences in drive or
                                    // folder letter case still give a relative path.
                                    if (fullFile.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                                        relFile = fullFile.Substring(full.Length);
                                    else
                                        relFile = Path.GetFileName(filePath);
                                }
                                else
                                {
                                    relFile = Path.GetFileName(filePath);
                                }
                            }
                            catch { relFile = Path.GetFileName(filePath); }

                            foreach (var d in bakeDecisions)
                            {
                                // The column order matches the header written in Main; both hashes
                                // are printed as 16 uppercase hex digits.
                                sw.WriteLine($"{relFile}\t{d.Slot}\t{d.Field}\t{d.OldHash:X16}\t{d.NewHash:X16}\t{d.Reason}\t{d.TargetPath}\t{d.OldPath}\t{d.Action}\t{d.VariantSuffix}\t{d.Intent}");
                            }
                        }
                    }
                    catch { }
                }

                return 0;
            }
            catch { return 1; }
        }

        /// <summary>
        /// Copies TOC entry hashes from a reference file into the target's materials and writes the
        /// target back, returning 0, 1 or 2 like SyncFile.
        /// </summary>
        static int SyncFileWithRef(string filePath, string refMtlsPath)
        {
            try
            {
                var mtlSvc = new MtlFileService();
                var jmtlSvc = new JmtlFileService();

                MtlFile mtlf;
                if (File.Exists(filePath))
                {
                    mtlf = mtlSvc.ReadFile(filePath);
                    if (mtlf.JmtlSourceDir != null) mtlf = jmtlSvc.MergeJmtlIntoMtls(mtlf, mtlf.JmtlSourceDir);
                }
                else
                {
                    // When the target file is missing, a sibling "Materials" folder next to it can
                    // supply the materials. FilePath is then set so the write goes to the
                    // requested target path.
                    var dir = Path.GetDirectoryName(filePath);
                    var jmtlsDir = dir != null ? Path.Combine(dir, "Materials") : null;
                    if (jmtlsDir != null && Directory.Exists(jmtlsDir))
                    {
                        mtlf = jmtlSvc.ReadJmtlFolder(jmtlsDir);
                        mtlf.FilePath = filePath;
                    }
                    else
                    {
                        Console.Error.WriteLine("Target not found and no companion jmtls");
                        return 2;
                    }
                }

                // The count goes to stderr so it never mixes with stdout.
                int imported = JmtlFileService.ImportTocHashesFrom(mtlf, refMtlsPath);
                Console.Error.WriteLine($"Imported {imported}/{mtlf.Materials.Count} TOC hashes from {Path.GetFileName(refMtlsPath)}");
                // Imported hashes live in TocEntryHashes and must be copied onto the materials
                // before writing, or the written output would not contain them.
                mtlf.SyncTocHashesToMaterials();

                // Output goes back to the JMTL folder when the file has one, and otherwise into
                // the mtl file itself.
                if (mtlf.JmtlSourceDir != null)
                    jmtlSvc.WriteDirectory(mtlf, filePath);
                else
                    mtlSvc.WriteFile(mtlf, filePath);

                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine("ERR:" + ex.Message); return 1; }
        }

        /// <summary>
        /// Rather than importing TOC hashes, this computes each one by hashing the material's JMTL
        /// path relative to gameRoot, then writes the file back.
        /// </summary>
        static int SyncFileWithHashRoot(string filePath, string gameRoot)
        {
            try
            {
                var mtlSvc = new MtlFileService();
                var jmtlSvc = new JmtlFileService();

                MtlFile mtlf;
                if (File.Exists(filePath))
                {
                    mtlf = mtlSvc.ReadFile(filePath);
                    if (mtlf.JmtlSourceDir != null) mtlf = jmtlSvc.MergeJmtlIntoMtls(mtlf, mtlf.JmtlSourceDir);
                }
                else
                {
                    Console.Error.WriteLine("Target not found");
                    return 2;
                }

                // Compute path relative to game root
                var fileNorm = Path.GetFullPath(filePath).Replace('\\', '/');
                var rootNorm = Path.GetFullPath(gameRoot).Replace('\\', '/');
                // Both paths are made absolute and use forward slashes, and the root gets a
                // trailing slash, so the prefix test below compares whole folder names.
                if (!rootNorm.EndsWith("/")) rootNorm += "/";

                // A file outside the game root has no relative path to hash, so it returns 2 and
                // nothing is written.
                if (!fileNorm.StartsWith(rootNorm, StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine($"File is not under game root: {rootNorm}");
                    return 2;
                }

                var relPath = fileNorm.Substring(rootNorm.Length);
                // relDir is empty for a file that sits directly in the root; the path built below
                // then has no leading folder.
                var relDir = Path.GetDirectoryName(relPath)?.Replace('\\', '/') ?? "";

                // Detect jmtls folder name
                var jmtlsName = "Materials";
                // The folder name is the last segment of JmtlSourceDir; "Materials" is used when
                // the file has no JMTL source or the segment is empty.
                if (!string.IsNullOrEmpty(mtlf.JmtlSourceDir))
                {
                    var dir = mtlf.JmtlSourceDir.TrimEnd('/', '\\');
                    var name = Path.GetFileName(dir);
                    if (!string.IsNullOrEmpty(name)) jmtlsName = name;
                }

                // Pad TocEntryHashes to match materials count
                while (mtlf.TocEntryHashes.Count < mtlf.Materials.Count)
                    mtlf.TocEntryHashes.Add(0);

                // Compute TOC hash for each material
                int computed = 0;
                // The padding just above makes every index valid here. For example, relDir
                // "chars/hero", folder "Materials" and sanitized slot name "Skin" give
                // "chars/hero/Materials/Skin.jmtl", and that path is hashed with
                // ComputeFnv1aLower.
                for (int i = 0; i < mtlf.Materials.Count; i++)
                {
                    var matName = JmtlFileService.SanitizeSlotName(mtlf.Materials[i].Name);
                    var jmtlPath = string.IsNullOrEmpty(relDir)
                        ? jmtlsName + "/" + matName + ".jmtl"
                        : relDir + "/" + jmtlsName + "/" + matName + ".jmtl";
                    mtlf.TocEntryHashes[i] = TextureRefService.ComputeFnv1aLower(jmtlPath);
                    computed++;
                    Console.Error.WriteLine($"  {matName} → {jmtlPath} → 0x{mtlf.TocEntryHashes[i]:X16}");
                }

                Console.Error.WriteLine($"Computed {computed} TOC hashes from paths under {rootNorm}");
                // The computed hashes must be copied onto the materials before writing, or the
                // write would not include them.
                mtlf.SyncTocHashesToMaterials();

                // The write target follows the same rule as in SyncFileWithRef: the JMTL folder if
                // present, otherwise the mtl file.
                if (mtlf.JmtlSourceDir != null)
                    jmtlSvc.WriteDirectory(mtlf, filePath);
                else
                    mtlSvc.WriteFile(mtlf, filePath);

                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine("ERR:" + ex.Message); return 1; }
        }
    }
}
