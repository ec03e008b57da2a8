/*
 * Loads .jmtl material files, FlatBuffers buffers tagged "Mate", into MtlMaterial objects and
 * merges them into an .mtls manifest. ReadFile and ReadDirectory feed Parse, which reads a type
 * byte from the root table and dispatches to a per-type reader that fills the material's shader,
 * template and properties. Payload slots that no reader claims are kept as raw byte blobs or
 * nested slot lists, and BuildUnknownTableRecursive can write them back into a new buffer. The two
 * merge methods replace manifest slots with .jmtl materials matched by name, ignoring case, then
 * resync the manifest's TOC hashes and append notes to its RepairLog.
 */
using MaterialEditor.Models;
using Google.FlatBuffers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MaterialEditor.Services
{
    public partial class JmtlFileService
    {
        /// <summary>
        /// A null path gives a null extension, which the null-conditional and the comparison to
        /// true turn into false rather than an exception.
        /// </summary>
        public static bool IsJmtlPath(string path)
        {
            return Path.GetExtension(path)?.Equals(".jmtl", StringComparison.OrdinalIgnoreCase) == true;
        }
        /// <summary>
        /// Bytes 0-3 of a FlatBuffers buffer hold the root offset and bytes 4-7 the file
        /// identifier, so this checks the identifier for ASCII "Mate". Buffers shorter than 8 bytes
        /// are rejected before any index is read.
        /// </summary>
        public static bool IsJmtlData(byte[] data)
        {
            return data.Length >= 8 && data[4] == 'M' && data[5] == 'a' && data[6] == 't' && data[7] == 'e';
        }
        /// <summary>
        /// Read and parse exceptions reach the caller, including the InvalidDataException Parse
        /// throws when the identifier is missing.
        /// </summary>
        public MtlMaterial ReadFile(string filePath)
        {
            var bytes = File.ReadAllBytes(filePath);
            return Parse(bytes, filePath);
        }
        public async Task<MtlMaterial> ReadFileAsync(string filePath, CancellationToken ct = default)
        {
            // The token can cancel the file read. Once the bytes are in memory it only stops Parse
            // from starting if cancellation is already requested.
            var bytes = await File.ReadAllBytesAsync(filePath, ct);
            // Parse runs on the thread pool, so a large buffer does not block the calling context
            // while it is decoded.
            return await Task.Run(() => Parse(bytes, filePath), ct);
        }
        public Dictionary<string, MtlMaterial> ReadDirectory(string dir)
        {
            // The key is the file name without its extension and ignores case, so "Hair.jmtl" and
            // "hair.jmtl" share one entry and the last one read wins. A missing directory yields
            // an empty map, not an exception.
            var result = new Dictionary<string, MtlMaterial>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(dir)) return result;
            foreach (var f in Directory.GetFiles(dir, "*.jmtl"))
            {
                // A file that fails to read or parse is silently left out, so one bad file never
                // aborts the scan. Callers only see fewer entries.
                try { result[Path.GetFileNameWithoutExtension(f)] = ReadFile(f); }
                catch (Exception) { }
            }
            return result;
        }
        public MtlFile ReadJmtlFolder(string dir)
        {
            var dict = ReadDirectory(dir);
            // A fresh manifest is built from the folder alone, stamped with the V6 file and V4
            // block version constants and using the directory as its path.
            var f = new MtlFile { Version = MtlFile.VERSION_V6, MtlBlockVersion = MtlFile.MTL_VERSION_V4, FilePath = dir };
            // Materials are ordered by key with the default string comparer, so their order does
            // not depend on file-system enumeration.
            foreach (var (_, mat) in dict.OrderBy(kv => kv.Key)) f.Materials.Add(mat);
            var ms = new MemoryStream();
            // The global string table is each material name as ASCII followed by a zero byte, in
            // material order. For names "ab" and "c" it holds 'a','b',0,'c',0. Characters outside
            // ASCII are encoded as '?'.
            foreach (var m in f.Materials) { ms.Write(Encoding.ASCII.GetBytes(m.Name)); ms.WriteByte(0); }
            f.GlobalStringTable = ms.ToArray();
            return f;
        }
        public MtlFile MergeJmtlIntoMtls(MtlFile manifest, string jmtlDir)
        {
            // A missing directory or one with no readable .jmtl files returns the manifest
            // untouched, with no hash sync and no log entry.
            if (!Directory.Exists(jmtlDir)) return manifest;
            var d = ReadDirectory(jmtlDir);
            if (d.Count == 0) return manifest;
            for (int i = 0; i < manifest.Materials.Count; i++)
            {
                var m = manifest.Materials[i];
                // Only stub slots, those with no shader and no properties, are replaced. A slot
                // with inline data keeps it even when a .jmtl of the same name exists.
                if (string.IsNullOrEmpty(m.Shader) && m.Properties.Count == 0 && d.TryGetValue(m.Name, out var j))
                {
                    // The slot's spelling of the name is kept, since lookup ignores case and the
                    // file name may differ in casing; so is its link to a .jmtl.
                    j.Name = m.Name;
                    j.LinkedJmtlPath = m.LinkedJmtlPath;
                    manifest.Materials[i] = j;
                }
            }
            // The hashes are synced after the replacements, so TOC entries match the materials now
            // in each slot.
            manifest.SyncTocHashesToMaterials();
            // The logged count is the number of .jmtl files read, not the number of slots that
            // were replaced.
            manifest.RepairLog.Add($"Loaded {d.Count} .jmtl material(s) from companion directory");
            return manifest;
        }
        /// <summary>
        /// Chooses between two merge modes from how well the .jmtl files cover the manifest. In
        /// supplementary mode every slot with a matching .jmtl is replaced and the rest are kept.
        /// In authoritative mode the material list is rebuilt from the .jmtl files alone.
        /// </summary>
        public MtlFile MergeJmtlIntoMtlsForBake(MtlFile manifest, string jmtlDir)
        {
            if (!Directory.Exists(jmtlDir)) return manifest;
            var jmtlByName = ReadDirectory(jmtlDir);
            if (jmtlByName.Count == 0) return manifest;

            // Coverage check: count slots that have a companion .jmtl and
            // slots that carry real data (shader or properties) but have none.
            int total = manifest.Materials.Count;
            int namedAlready = 0;
            int nonStubWithoutJmtl = 0;
            foreach (var m in manifest.Materials)
            {
                // A slot that has a .jmtl is never counted as non-stub, even if it carries inline
                // data, so only unmatched slots with real data can block authoritative mode.
                if (jmtlByName.ContainsKey(m.Name))
                    namedAlready++;
                else if (!(string.IsNullOrEmpty(m.Shader) && m.Properties.Count == 0))
                    nonStubWithoutJmtl++;
            }

            // With 100 slots, 96 matched and the other 4 empty stubs, coverage is 0.96 and the
            // merge is authoritative. With 95 matched and one of the other 5 holding a shader, it
            // stays supplementary. An empty manifest gets coverage 0 and is always supplementary.
            double coverage = total > 0 ? (double)namedAlready / total : 0.0;
            // The .jmtl files become authoritative only when nearly every slot
            // has one and all remaining slots are empty stubs.
            bool supplementary = !(coverage >= 0.95 && nonStubWithoutJmtl == 0);

            if (supplementary)
            {
                int replaced = 0, preserved = 0;
                for (int i = 0; i < manifest.Materials.Count; i++)
                {
                    var mtlSlot = manifest.Materials[i];
                    // Unlike MergeJmtlIntoMtls, a match replaces the slot even when it has a
                    // shader or properties. Only slots without a .jmtl keep their inline data.
                    if (jmtlByName.TryGetValue(mtlSlot.Name, out var j))
                    {
                        // The slot's name spelling and its LinkedJmtlPath move onto the .jmtl
                        // material, because the file name may differ in case from the TOC name.
                        j.Name = mtlSlot.Name;
                        j.LinkedJmtlPath = mtlSlot.LinkedJmtlPath;
                        manifest.Materials[i] = j;
                        replaced++;
                    }
                    else
                    {
                        preserved++;
                    }
                }
                // Positions are unchanged in this mode, so syncing hashes after the in-place swaps
                // is enough.
                manifest.SyncTocHashesToMaterials();
                manifest.RepairLog.Add(
                    $"[Bake] JMTL supplementary merge: {replaced} replaced, {preserved} preserved (inline .mtls data) " +
                    $"— coverage {coverage*100:F0}%, non-stub-without-jmtl {nonStubWithoutJmtl}");
                return manifest;
            }

            // Authoritative path: slots without a companion .jmtl are dropped
            // and .jmtl files without a slot are appended.
            int kept = 0, dropped = 0, appended = 0;
            var newMaterials = new List<MtlMaterial>(manifest.Materials.Count);
            // Every slot name goes in, matched or not, ignoring case, so the append loop below
            // skips any .jmtl already placed into a kept slot.
            var usedJmtlNames = new HashSet<string>(
                manifest.Materials.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);

            foreach (var mtlSlot in manifest.Materials)
            {
                if (jmtlByName.TryGetValue(mtlSlot.Name, out var jmtl))
                {
                    jmtl.Name = mtlSlot.Name;
                    jmtl.LinkedJmtlPath = mtlSlot.LinkedJmtlPath;
                    newMaterials.Add(jmtl);
                    kept++;
                }
                else
                {
                    // Each dropped slot gets its own log line, so a maintainer can see which TOC
                    // entries disappeared from the bake.
                    manifest.RepairLog.Add(
                        $"[Bake] Dropped material slot '{mtlSlot.Name}' — no companion .jmtl in {Path.GetFileName(jmtlDir)} " +
                        $"(authoritative mode, coverage {coverage*100:F0}%)");
                    dropped++;
                }
            }

            // Appended materials follow the dictionary's enumeration order and take the file-name
            // key as their name. Unlike kept slots, they get no LinkedJmtlPath from the manifest.
            foreach (var (name, jmtl) in jmtlByName)
            {
                if (usedJmtlNames.Contains(name)) continue;
                jmtl.Name = name;
                newMaterials.Add(jmtl);
                appended++;
                manifest.RepairLog.Add(
                    $"[Bake] Appended material slot '{name}' — JMTL on disk had no .mtls TOC entry " +
                    $"(authoritative mode, coverage {coverage*100:F0}%)");
            }

            // Dropping and appending change slot positions, so the list is replaced as a whole
            // before the TOC hashes are resynced.
            manifest.Materials = newMaterials;
            manifest.SyncTocHashesToMaterials();
            manifest.RepairLog.Add(
                $"[Bake] JMTL-authoritative merge: {kept} replaced, {dropped} dropped, {appended} appended " +
                $"from {jmtlByName.Count} companion jmtl(s)");
            return manifest;
        }
        /// <summary>
        /// Root slot 1 holds the type byte that picks the shader, the template and the payload
        /// reader; slot 2 leads to the payload table. The material name always comes from the file
        /// name, and StandardLighting starts at 1 for every type.
        /// </summary>
        private MtlMaterial Parse(byte[] data, string filePath)
        {
            if (!IsJmtlData(data)) throw new InvalidDataException("Not a jmtl file (missing 'Mate' identifier)");
            var fb = new Fb(data);
            int r = fb.I32(0);
            var v = fb.VT(r);
            // If slot 1 is absent the type is 0, which is not in the switch and falls through to
            // ReadGeneric.
            byte tp = v.Has(1) ? fb.U8(r + v.Off(1)) : (byte)0;
            var mat = new MtlMaterial { Name = Path.GetFileNameWithoutExtension(filePath), Shader = ShaderName(tp), TemplateType = TemplateName(tp), Flags = new MtlFlags { StandardLighting = 1 } };
            // Without a payload slot the material keeps only its name, its type-derived shader and
            // template, and the default flags, with no properties and no captured unknown fields.
            if (!v.Has(2)) return mat;
            int p = fb.Follow(r + v.Off(2));
            // Any exception while reading the payload is swallowed. The material is returned with
            // whatever properties were set before the failure, and the unknown-slot capture may be
            // skipped.
            try
            {
                var vt = fb.VT(p);
                // The type readers overwrite the Shader and TemplateType set from ShaderName and
                // TemplateName with their own fixed strings. Types 27 and 29 share ReadFur. Values
                // 13-17 and any other unlisted type go to ReadGeneric, which also receives the
                // type byte.
                switch (tp)
                {
                    case 1: ReadHairAniso(fb, p, vt, mat); break;
                    case 2: ReadPbrTranslucency(fb, p, vt, mat); break;
                    case 3: ReadEmissive(fb, p, vt, mat); break;
                    case 4: ReadGlass(fb, p, vt, mat); break;
                    case 5: ReadHologram(fb, p, vt, mat); break;
                    case 6: ReadMovieMask(fb, p, vt, mat); break;
                    case 7: ReadWater(fb, p, vt, mat); break;
                    case 8: ReadTwoLayerBase(fb, p, vt, mat); break;
                    case 9: ReadTwoLayerBlend(fb, p, vt, mat); break;
                    case 10: ReadStandardPbr(fb, p, vt, mat); break;
                    case 11: ReadHairNpc(fb, p, vt, mat); break;
                    case 12: ReadLightmapped(fb, p, vt, mat); break;
                    case 18: ReadEye(fb, p, vt, mat); break;
                    case 19: ReadCaruncle(fb, p, vt, mat); break;
                    case 20: ReadEyelash(fb, p, vt, mat); break;
                    case 21: ReadGear(fb, p, vt, mat); break;
                    case 22: ReadHair(fb, p, vt, mat); break;
                    case 23: ReadHead(fb, p, vt, mat); break;
                    case 24: ReadSkinFull(fb, p, vt, mat); break;
                    case 25: ReadSkin(fb, p, vt, mat); break;
                    case 26: ReadTeeth(fb, p, vt, mat); break;
                    case 27: ReadFur(fb, p, vt, mat); break;
                    case 28: ReadHairMesh(fb, p, vt, mat); break;
                    case 29: ReadFur(fb, p, vt, mat); break;
                    default: ReadGeneric(fb, p, vt, mat, tp); break;
                }
                // Capture runs after the type reader on the same payload vtable and skips
                // whichever slots v.KnownSlots lists at that point, so the unknown fields hold
                // only what was left unread.
                CaptureUnknownInlineSlots(fb, p, vt, mat);
            }
            catch (Exception) { }
            return mat;
        }


        // ════════════════════════════════════════════
        // UNKNOWN INLINE SLOT CAPTURE
        // ════════════════════════════════════════════
        //
        // Slots we do not explicitly decode are stored as raw bytes, or as
        // nested slot lists when they point to a child table.
        static void CaptureUnknownInlineSlots(Fb fb, int tablePos, VTbl v, MtlMaterial mat)
        {
            // Only the payload table's own unknown slots are filtered. Child tables found inside
            // them are captured whole.
            mat.JmtlUnknownFields.AddRange(CaptureUnknownSlots(fb, tablePos, v, false));
        }

        /// <summary>Rebuild a FlatBuffers inline table from captured unknown slots.</summary>
        static int BuildUnknownTableRecursive(FlatBufferBuilder fbb, List<JmtlUnknownField> slots)
        {
            // Child tables are built first, because a FlatBufferBuilder cannot start a table while
            // another is open. Their offsets are then stored by slot index for the parent.
            var childSlotTablePos = new Dictionary<int, int>();
            foreach (var sb in slots)
            {
                if (sb.ChildSlots != null)
                    childSlotTablePos[sb.SlotIndex] = BuildUnknownTableRecursive(fbb, sb.ChildSlots);
            }
            int maxSlot = 0;
            foreach (var x in slots)
                if (x.SlotIndex > maxSlot) maxSlot = x.SlotIndex;
            // The table is sized to the highest slot index plus one, so the gaps between captured
            // slots stay empty. An empty slot list gives a one-slot table with nothing in it.
            fbb.StartTable(maxSlot + 1);
            foreach (var sb in slots)
            {
                if (childSlotTablePos.TryGetValue(sb.SlotIndex, out var chPos))
                {
                    fbb.AddOffset(sb.SlotIndex, chPos, 0);
                    continue;
                }
                var bytes = sb.InlineBytes;
                // A slot with neither a child table nor bytes is left out of the rebuilt table.
                if (bytes == null || bytes.Length == 0) continue;
                var len = bytes.Length;
                // CaptureUnknownSlots never produces 3-byte blobs, and a blob of that length is
                // not written.
                if (len == 3)
                {
                    continue;
                }
                if (len == 1)
                {
                    byte vv = bytes[0];
                    // The default passed is the bitwise complement of the value, so the two can
                    // never be equal. Since FlatBufferBuilder leaves out fields that equal their
                    // default, every captured scalar is written, even zero.
                    fbb.AddByte(sb.SlotIndex, vv, (byte)~vv);
                    continue;
                }
                if (len == 2)
                {
                    // The bytes are decoded with BitConverter in machine byte order and turned
                    // back into bytes by the builder, so the stored bytes round-trip on
                    // little-endian hosts.
                    short vv = BitConverter.ToInt16(bytes, 0);
                    fbb.AddShort(sb.SlotIndex, vv, (short)~vv);
                    continue;
                }
                if (len == 4)
                {
                    int vv = BitConverter.ToInt32(bytes, 0);
                    fbb.AddInt(sb.SlotIndex, vv, ~vv);
                    continue;
                }
                if (len == 8)
                {
                    ulong vv = BitConverter.ToUInt64(bytes, 0);
                    // Blobs of any length other than 1, 2, 4 or 8 are dropped.
                    fbb.AddLong(sb.SlotIndex, (long)vv, (long)~vv);
                }
            }
            // Returns the new table's offset, which a recursive caller stores in its parent's
            // slot.
            return fbb.EndTable();
        }

        /// <summary>
        /// Walks every populated slot in vtable order and sizes each from the next populated
        /// offset. It then either recurses into a child table or copies a small byte blob. With
        /// captureAllSlots false, slots listed in KnownSlots are skipped.
        /// </summary>
        static List<JmtlUnknownField> CaptureUnknownSlots(Fb fb, int tablePos, VTbl v, bool captureAllSlots)
        {
            var fields = new List<JmtlUnknownField>();

            // Field sizes are inferred from the gaps between populated offsets sorted in ascending
            // order, because the vtable records only where each field starts.
            var populatedVtableOffs = new List<ushort>();
            for (int i = 0; i < v.Count; i++)
                if (v.Offs[i] != 0) populatedVtableOffs.Add(v.Offs[i]);
            populatedVtableOffs.Sort();

            for (int i = 0; i < v.Count; i++)
            {
                ushort vtOff = v.Offs[i];
                if (vtOff == 0) continue;
                if (!captureAllSlots && v.KnownSlots.Contains(i)) continue;

                // The last field runs to the end of the table. Otherwise the size is the gap to
                // the next offset: for offsets 4, 8 and 12 in a 16-byte table, the slot at 8 gets
                // 4 bytes and the slot at 12 gets 16 - 12 = 4.
                int fieldSize = v.TblSize - vtOff;
                int sortedSel = populatedVtableOffs.IndexOf(vtOff);
                if (sortedSel >= 0 && sortedSel + 1 < populatedVtableOffs.Count)
                    fieldSize = populatedVtableOffs[sortedSel + 1] - vtOff;

                int absOff = tablePos + vtOff;
                // A field that would start or end outside the buffer is skipped instead of read.
                if (fieldSize <= 0 || absOff < 0 || absOff + fieldSize > fb.Len) continue;

                // Derive alignment from the field's vtable offset.
                int maxAlignment = vtOff % 8 == 0 ? 8
                                   : vtOff % 4 == 0 ? 4
                                   : vtOff % 2 == 0 ? 2 : 1;

                // Same idea for the byte budget: don't read more bytes than
                // this field actually occupies, otherwise we'd snap a 1-byte
                // bool field up to an 8-byte long and blow past the table on
                // rebuild (overlaps subsequent fields in the output table).
                int maxBytes = Math.Min(fieldSize, maxAlignment);
                // The budget is snapped down to 8, 4, 2 or 1. For a field at offset 12 with a
                // 3-byte gap, alignment is 4, min(3, 4) is 3, and the budget becomes 2.
                if (maxBytes >= 8) maxBytes = 8;
                else if (maxBytes >= 4) maxBytes = 4;
                else if (maxBytes >= 2) maxBytes = 2;
                else if (maxBytes >= 1) maxBytes = 1;
                else maxBytes = 0;
                // Only a computed budget of zero is skipped here; every positive budget yields a
                // blob or a child table.
                if (maxBytes == 0) continue;

                // 4-byte probe: FlatBuffers uint32 offset to a child table.
                // Keep the child table intact as a recursive field node rather
                // than a raw byte blob when the offset is at least 4, stays
                // inside the buffer and its target resolves to a vtable.
                if (maxBytes == 4)
                {
                    uint ptrU32 = fb.U32(absOff);
                    // The offset must be at least 4 and point inside the remaining buffer. Only
                    // then is the target checked for a valid vtable.
                    if (ptrU32 >= 4 && ptrU32 < (uint)(fb.Len - absOff))
                    {
                        int childTablePos = absOff + (int)ptrU32;
                        if (childTablePos + 4 <= fb.Len)
                        {
                            var childVt = fb.TryVT(childTablePos);
                            if (childVt != null)
                            {
                                // Inside a child table every slot is treated as unknown, since the
                                // readers' known-slot list applies only to the payload table.
                                var children = CaptureUnknownSlots(fb, childTablePos, childVt, captureAllSlots: true);
                                fields.Add(new JmtlUnknownField { SlotIndex = i, ChildSlots = children });
                                continue;
                            }
                        }
                    }
                }

                // Default path: inline byte blob.
                byte[] bytes = new byte[maxBytes];
                // The blob holds only the first maxBytes bytes of the field, so a wider field with
                // a small alignment is stored truncated.
                Array.Copy(fb.Data, absOff, bytes, 0, maxBytes);
                fields.Add(new JmtlUnknownField { SlotIndex = i, InlineBytes = bytes });
            }

            return fields;
        }


        // ════════════════════════════════════════════
        // SHADER MAPPING + READERS
        // ════════════════════════════════════════════

        void ReadHairAniso(Fb fb, int p, VTbl v, MtlMaterial m)
        {
            // Each reader fixes its own shader and template, then reads payload slots by index
            // into named properties. The index order defines which payload bytes map to which
            // property name.
            m.Shader = "yCh_hairAniso"; m.TemplateType = "Anisotropic";
            RdColorChild(fb, p, v, 0, m, "g_rootColorR", "g_rootColorG", "g_rootColorB");
            RdColorChild(fb, p, v, 1, m, "g_tipColorR", "g_tipColorG", "g_tipColorB");
            RdF32(fb, p, v, 2, m, "rimWidth", 0.5f); RdF32(fb, p, v, 3, m, "rimShift", -0.1f);
            RdF32(fb, p, v, 4, m, "rimIntensity", 0.25f); RdF32(fb, p, v, 5, m, "primeShift", -0.1f);
            RdF32(fb, p, v, 6, m, "primeWidth", 0.3f); RdF32(fb, p, v, 7, m, "primeIntensity", 1.0f);
            RdF32(fb, p, v, 8, m, "primeSat", 0.3f); RdF32(fb, p, v, 9, m, "primeBright", 1.0f);
            RdF32(fb, p, v, 10, m, "secondShift", 0.3f); RdF32(fb, p, v, 11, m, "secondWidth", 0.3f);
            RdF32(fb, p, v, 12, m, "secondIntensity", 0.5f); RdF32(fb, p, v, 13, m, "secondSat", 0f);
            RdF32(fb, p, v, 14, m, "secondBright", 0.25f); RdF32(fb, p, v, 15, m, "rimSat", 1.0f);
            RdF32(fb, p, v, 16, m, "rimBright", -0.1f);
        }
        void ReadPbrTranslucency(Fb fb, int p, VTbl v, MtlMaterial m)
        {
            m.Shader = "yCh_pbrTranslucency"; m.TemplateType = "Translucency";
            // Slots 2-4 are read as two-component child tables that fill an X and Y property pair,
            // and slot 12 as a three-component RGB child.
            RdBool(fb, p, v, 0, m, "t_Translucency", true); RdBool(fb, p, v, 1, m, "t_BRDF", true);
            RdUvChild(fb, p, v, 2, m, "PBRTilingX", "PBRTilingY");
            RdUvChild(fb, p, v, 3, m, "PBRScrollX", "PBRScrollY");
            RdUvChild(fb, p, v, 4, m, "PBROffsetX", "PBROffsetY");
            RdF32(fb, p, v, 5, m, "PBRUVIndex", 0);
            RdF32(fb, p, v, 6, m, "roughContrast", 0); RdF32(fb, p, v, 7, m, "roughOffset", 0);
            RdF32(fb, p, v, 8, m, "roughIntens", 1.0f); RdF32(fb, p, v, 9, m, "normalIntensity", 1.0f);
            RdF32(fb, p, v, 10, m, "g_specIntensity", 0.5f);
            RdBool(fb, p, v, 11, m, "g_receivesSSSR", false);
            RdColorChild(fb, p, v, 12, m, "diffuseColorR", "diffuseColorG", "diffuseColorB");
            RdBool(fb, p, v, 13, m, "pbrTrans_unk13", false);
            RdF32(fb, p, v, 14, m, "pbrTrans_unk14", 0f);
        }
        void ReadEmissive(Fb fb, int p, VTbl v, MtlMaterial m)
        {
            m.Shader = "yCh_emissive"; m.TemplateType = "Illumination";
            RdBool(fb, p, v, 0, m, "t_Translucent", false); RdBool(fb, p, v, 1, m, "t_IlluminationMask", false);
            // Property names ending in "@ref" are read with RdU64 rather than RdF32 or RdBool,
            // here and in the other readers.
            RdU64(fb, p, v, 2, m, "sampIllumMap@ref");
            RdUvChild(fb, p, v, 3, m, "EmissiveOffsetX", "EmissiveOffsetY");
            RdUvChild(fb, p, v, 4, m, "EmissiveScrollX", "EmissiveScrollY");
            RdUvChild(fb, p, v, 5, m, "EmissiveTilingX", "EmissiveTilingY");
            RdF32(fb, p, v, 6, m, "EmissiveUVIndex", 0); RdF32(fb, p, v, 7, m, "g_fExposure", 1.0f);
            RdColorChild(fb, p, v, 8, m, "IllumColorR", "IllumColorG", "IllumColorB");
            RdBool(fb, p, v, 9, m, "g_bUseTexMask", false); RdBool(fb, p, v, 10, m, "usePBR", true);
            RdUvChild(fb, p, v, 11, m, "PbrUvTilingX", "PbrUvTilingY");
        }
        void ReadGlass(Fb fb, int p, VTbl v, MtlMaterial m)
        {
            // Glass, like water, also turns on AlphaBlend on top of the StandardLighting flag set
            // in Parse.
            m.Shader = "yCh_glass"; m.TemplateType = "Refraction"; m.Flags.AlphaBlend = 1;
            RdBool(fb, p, v, 0, m, "t_NewGlass", true); RdBool(fb, p, v, 1, m, "t_NewGlassNoRefract", false);
            RdF32(fb, p, v, 2, m, "refractFFR", 0.04f); RdF32(fb, p, v, 3, m, "refractIOR", 1.5f);
            RdF32(fb, p, v, 4, m, "refractThickness", 1.0f); RdBool(fb, p, v, 5, m, "useAlbedo", true);
            RdF32(fb, p, v, 6, m, "fresContrast", 1.0f); RdF32(fb, p, v, 7, m, "fresOffset", 0);
            RdF32(fb, p, v, 8, m, "fresInner", 0); RdF32(fb, p, v, 9, m, "fresOuter", 1.0f);
            RdUvChild(fb, p, v, 10, m, "PbrUvScrollX", "PbrUvScrollY");
        }
        void ReadHologram(Fb fb, int p, VTbl v, MtlMaterial m)
        {
            m.Shader = "yCh_hologram"; m.TemplateType = "MultiScroll";
            RdBool(fb, p, v, 0, m, "t_Hologram", true); RdBool(fb, p, v, 1, m, "t_Hologram2", false); RdBool(fb, p, v, 2, m, "t_Hologram3", false);
            RdUvChild(fb, p, v, 3, m, "g_fTileU1", "g_fTileV1");
            RdUvChild(fb, p, v, 4, m, "g_fTileU2", "g_fTileV2");
            RdUvChild(fb, p, v, 5, m, "g_fTileU3", "g_fTileV3");
            RdUvChild(fb, p, v, 6, m, "g_fScrollU1", "g_fScrollV1");
            RdUvChild(fb, p, v, 7, m, "g_fScrollU2", "g_fScrollV2");
            RdUvChild(fb, p, v, 8, m, "g_fScrollU3", "g_fScrollV3");
            RdU64(fb, p, v, 9, m, "color2Map@ref"); RdU64(fb, p, v, 10, m, "color3Map@ref");
            RdF32(fb, p, v, 11, m, "g_fColorMask", 1.0f); RdF32(fb, p, v, 12, m, "g_fExposure", 1.0f);
        }
        void ReadMovieMask(Fb fb, int p, VTbl v, MtlMaterial m)
        {
            m.Shader = "yCh_movieMask"; m.TemplateType = "Movie_Mask";
            RdBool(fb, p, v, 0, m, "T_Movie_Mask", true); RdU64(fb, p, v, 1, m, "maskMap@ref");
            RdU64(fb, p, v, 2, m, "sampMaskMap@ref"); RdF32(fb, p, v, 3, m, "g_fBulbsX", 1.0f);
            RdF32(fb, p, v, 4, m, "g_fBulbsY", 1.0f); RdBool(fb, p, v, 5, m, "canAntiAlias", true);
        }
        void ReadWater(Fb fb, int p, VTbl v, MtlMaterial m)
        {
            // Besides setting AlphaBlend, water reads two RGB children and four UV pairs, and its
            // slots run up to index 15.
            m.Shader = "yCh_water"; m.TemplateType = "Water"; m.Flags.AlphaBlend = 1;
            RdBool(fb, p, v, 0, m, "t_Water", true); RdBool(fb, p, v, 1, m, "t_WaterNoRefract", false);
            RdColorChild(fb, p, v, 2, m, "SurfaceColorR", "SurfaceColorG", "SurfaceColorB");
            RdColorChild(fb, p, v, 3, m, "DepthFogColorR", "DepthFogColorG", "DepthFogColorB");
            RdF32(fb, p, v, 4, m, "DepthFogAmount", 1.0f); RdF32(fb, p, v, 5, m, "MaxDistortionDepth", 0.5f);
            RdU64(fb, p, v, 6, m, "normalMap@ref"); RdU64(fb, p, v, 7, m, "normalMap2@ref"); RdU64(fb, p, v, 8, m, "roughnessMap@ref");
            RdUvChild(fb, p, v, 9, m, "PbrUvTilingX", "PbrUvTilingY");
            RdUvChild(fb, p, v, 10, m, "PbrUvTiling2X", "PbrUvTiling2Y");
            RdUvChild(fb, p, v, 11, m, "PbrUvScrollX", "PbrUvScrollY");
            RdUvChild(fb, p, v, 12, m, "PbrUvScroll2X", "PbrUvScroll2Y");
            RdBool(fb, p, v, 13, m, "ReceivesSSR", true); RdBool(fb, p, v, 14, m, "useAlbedo", false);
            RdF32(fb, p, v, 15, m, "specIntensity", 1.0f);
        }
        void ReadTwoLayerBase(Fb fb, int p, VTbl v, MtlMaterial m)
        {
            // The 38 slots form two parallel blocks: 0-18 hold the layer 1 properties and 19-37
            // repeat them for layer 2, each with its UV offset and tiling pairs and one tint
            // color.
            m.Shader = "yCh_twoLayer"; m.TemplateType = "TwoLayer_Base";
            RdF32(fb, p, v, 0, m, "local1", 0); RdF32(fb, p, v, 1, m, "hardness1", 1.0f); RdF32(fb, p, v, 2, m, "density1", 1.0f);
            RdF32(fb, p, v, 3, m, "transform1", 0); RdF32(fb, p, v, 4, m, "uvIndex1", 0);
            RdUvChild(fb, p, v, 5, m, "uvOffset1X", "uvOffset1Y");
            RdUvChild(fb, p, v, 6, m, "uvTiling1X", "uvTiling1Y");
            RdF32(fb, p, v, 7, m, "dOverride1", 0); RdF32(fb, p, v, 8, m, "rOverride1", 0); RdF32(fb, p, v, 9, m, "mOverride1", 0);
            RdColorChild(fb, p, v, 10, m, "colorTint1R", "colorTint1G", "colorTint1B");
            RdF32(fb, p, v, 11, m, "colorOverride1", 0); RdF32(fb, p, v, 12, m, "nIntensity1", 1.0f);
            RdF32(fb, p, v, 13, m, "roughOverride1", 0); RdF32(fb, p, v, 14, m, "rContrast1", 0); RdF32(fb, p, v, 15, m, "rOffset1", 0);
            RdF32(fb, p, v, 16, m, "rIntensity1", 1.0f); RdF32(fb, p, v, 17, m, "metalOverride1", 0); RdF32(fb, p, v, 18, m, "sIntensity1", 1.0f);
            RdF32(fb, p, v, 19, m, "local2", 0); RdF32(fb, p, v, 20, m, "hardness2", 1.0f); RdF32(fb, p, v, 21, m, "density2", 1.0f);
            RdF32(fb, p, v, 22, m, "transform2", 0); RdF32(fb, p, v, 23, m, "uvIndex2", 0);
            RdUvChild(fb, p, v, 24, m, "uvOffset2X", "uvOffset2Y");
            RdUvChild(fb, p, v, 25, m, "uvTiling2X", "uvTiling2Y");
            RdF32(fb, p, v, 26, m, "dOverride2", 0); RdF32(fb, p, v, 27, m, "rOverride2", 0); RdF32(fb, p, v, 28, m, "mOverride2", 0);
            RdColorChild(fb, p, v, 29, m, "colorTint2R", "colorTint2G", "colorTint2B");
            RdF32(fb, p, v, 30, m, "colorOverride2", 0); RdF32(fb, p, v, 31, m, "nIntensity2", 1.0f);
            RdF32(fb, p, v, 32, m, "roughOverride2", 0); RdF32(fb, p, v, 33, m, "rContrast2", 0); RdF32(fb, p, v, 34, m, "rOffset2", 0);
            RdF32(fb, p, v, 35, m, "rIntensity2", 1.0f); RdF32(fb, p, v, 36, m, "metalOverride2", 0); RdF32(fb, p, v, 37, m, "sIntensity2", 1.0f);
        }
        void ReadTwoLayerBlend(Fb fb, int p, VTbl v, MtlMaterial m)
        {
            // Slots 0-3 are four blend-mode booleans, 4-8 are "@ref" map values, and the rest are
            // blend weights, a UV transform and triplanar settings.
            m.Shader = "yCh_twoLayerBlend"; m.TemplateType = "TwoLayer_Blend";
            RdBool(fb, p, v, 0, m, "t_TwoLayer_Expensive", false); RdBool(fb, p, v, 1, m, "t_TwoLayer_TriplanarBlend", false);
            RdBool(fb, p, v, 2, m, "t_TwoLayer_StandardBlend", true); RdBool(fb, p, v, 3, m, "t_TwoLayer_AllTriplanarBlend", false);
            RdU64(fb, p, v, 4, m, "blendTexture@ref"); RdU64(fb, p, v, 5, m, "colorMap1@ref"); RdU64(fb, p, v, 6, m, "colorMap2@ref");
            RdU64(fb, p, v, 7, m, "nrmComboMap1@ref"); RdU64(fb, p, v, 8, m, "nrmComboMap2@ref");
            RdF32(fb, p, v, 9, m, "blendPosition", 0.5f); RdF32(fb, p, v, 10, m, "blendOffset", 0);
            RdF32(fb, p, v, 11, m, "blendNormal", 0); RdF32(fb, p, v, 12, m, "blendRough", 0);
            RdF32(fb, p, v, 13, m, "blendMetal", 0); RdF32(fb, p, v, 14, m, "blendDiffuse", 0);
            RdBool(fb, p, v, 15, m, "blnvert", false); RdF32(fb, p, v, 16, m, "uvIndex", 0);
            RdUvChild(fb, p, v, 17, m, "uvOffsetX", "uvOffsetY");
            RdUvChild(fb, p, v, 18, m, "uvTilingX", "uvTilingY");
            RdF32(fb, p, v, 19, m, "triplanarMat1", 0); RdF32(fb, p, v, 20, m, "triplanarMat2", 0);
            RdF32(fb, p, v, 21, m, "rContrast1", 0); RdF32(fb, p, v, 22, m, "rContrast2", 0);
            RdF32(fb, p, v, 23, m, "triplanarBlend", 0.5f); RdF32(fb, p, v, 24, m, "density", 1.0f);
            RdF32(fb, p, v, 25, m, "hardness", 1.0f); RdF32(fb, p, v, 26, m, "transform", 0); RdF32(fb, p, v, 27, m, "localb", 0);
        }
    }
}
