using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Google.FlatBuffers;
using MaterialEditor.Models;

namespace MaterialEditor.Services
{
    /// <summary>
    /// Binary .jmtl writer — the counterpart to the reader in
    /// JmtlFileService.cs. Serialises an MtlMaterial back into the
    /// FlatBuffers layout the reader + the game parse.
    ///
    ///   1. Resolve the shader byte and the per-shader write schema.
    ///   2. Build child tables first (hair inner sub-table, Color/UV/
    ///      Glow/RGBA float tables, unknown passthrough child tables).
    ///   3. Decide which schema slots to emit, then build the root table
    ///      with vtable slots sized to the max field index in use and
    ///      write all fields in descending slot order.
    ///   4. Wrap the root table in the "Mate" wrapper with the shader byte.
    ///
    /// Type dispatchers:
    ///   U64      → ulong with its bitwise NOT as the default.
    ///   F32      → float (default NaN, so it is always written).
    ///   Bool     → byte/int value as bool.
    ///   U8 / U16 → byte / short with the bitwise NOT as the default.
    ///   Color/Uv/Glow/Rgba child → offset to the built child table.
    ///
    /// Unknown slots round-trip via the JmtlUnknownField passthrough.
    /// </summary>
    public partial class JmtlFileService
    {
        private void VerifyBuiltBytes(byte[] bytes, MtlMaterial source, string jmtlPath)
        {
            // Parse the bytes we just built.  A corrupt JMTL parses as
            // either garbage properties or a throw — either way, fail loud
            // here rather than relying on the caller to notice.
            MtlMaterial parsedBack;
            try
            {
                // The output is re-read with the normal parser, so a layout the reader cannot take
                // fails here instead of at load time.
                parsedBack = Parse(bytes, jmtlPath);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException(
                    $"Build verification failed for {Path.GetFileName(jmtlPath)}: " +
                    $"could not parse our own output ({ex.GetType().Name}: {ex.Message})");
            }

            // Shader must survive the round-trip.
            if (!string.Equals(parsedBack.Shader, source.Shader, StringComparison.Ordinal))
                throw new InvalidDataException(
                    $"Build verification failed for {Path.GetFileName(jmtlPath)}: " +
                    $"shader mismatch (built={source.Shader}, parsed-back={parsedBack.Shader})");

            // Template type: if we set it, we should see it back.
            if (!string.Equals(parsedBack.TemplateType, source.TemplateType, StringComparison.Ordinal))
                throw new InvalidDataException(
                    $"Build verification failed for {Path.GetFileName(jmtlPath)}: " +
                    $"template mismatch (built={source.TemplateType}, parsed-back={parsedBack.TemplateType})");

            // For every Hash property in the source, verify the parsed-back
            // value matches.
            bool isCharacter = TextureRefService.IsCharacterPath(jmtlPath);
            foreach (var sp in source.Properties)
            {
                if (sp.Type != MtlPropertyType.Hash) continue;
                if (sp.Value is not ulong srcHash) continue;

                // Character builds leave out 0 and all-ones hashes, so those would parse back
                // missing; they are skipped here to match.
                if (srcHash == 0UL && isCharacter) continue;         // expected null-ref
                if (srcHash == ulong.MaxValue && isCharacter) continue;  // Thin variant

                // Properties are matched by name with an ordinal compare, and the first match wins
                // when names repeat.
                var bp = parsedBack.Properties.FirstOrDefault(
                    p => string.Equals(p.Name, sp.Name, StringComparison.Ordinal));
                if (bp == null)
                    throw new InvalidDataException(
                        $"Build verification failed for {Path.GetFileName(jmtlPath)}: " +
                        $"property '{sp.Name}' was emitted but parses back as missing");

                if (bp.Value is not ulong parsedHash)
                    throw new InvalidDataException(
                        $"Build verification failed for {Path.GetFileName(jmtlPath)}: " +
                        $"property '{sp.Name}' parses back as non-Hash type");

                if (parsedHash != srcHash)
                    throw new InvalidDataException(
                        $"Build verification failed for {Path.GetFileName(jmtlPath)}: " +
                        $"property '{sp.Name}' hash mismatch " +
                        $"(built=0x{srcHash:X16}, parsed-back=0x{parsedHash:X16})");
            }
        }
        public byte[] BuildJmtl(MtlMaterial mat, bool isCharacter = false)
        {
            byte shader = ResolveShaderType(mat);
            var schema = GetWriteSchema(shader, mat);
            var fbb = new FlatBufferBuilder(512);
            // ForceDefaults makes the builder write every Add call even when the value equals the
            // default passed in; every scalar below also passes a default that differs from its
            // value, so each emitted slot lands in the vtable.
            fbb.ForceDefaults = true;   // ensure gaps in 'emitFields' still write vtable entries

            // --- child tables depend on the schema's Type field per slot.
            // Map: field-index → built offset (int).
            var childOffsets = new Dictionary<int, int>();

            // -- 1st pass: hair inner sub-tables carry their own children + inline U64 refs.
            foreach (var fd in schema.Where(f => f.Type == FT.SubTable))
            {
                // Only known producer: hair type-specific inner table
                if (shader == 0x16) // hair
                {
                    var childOff = BuildHairSubTable(fbb, mat);
                    // BuildHairSubTable returns 0 when no inner field has a value, and the slot is
                    // then not emitted.
                    if (childOff != 0) childOffsets[fd.Index] = childOff;
                }
            }

            // -- 2nd pass: float-array child tables (Color/UV/Glow/RGBA)
            var childTables = new Dictionary<int, int>();
            foreach (var fd in schema.Where(f =>
                f.Type == FT.ColorChild || f.Type == FT.UvChild
                || f.Type == FT.GlowChild || f.Type == FT.RgbaChild))
            {
                // A value that is not a float[] is treated like a missing one and gets the empty
                // placeholder table.
                var resolved = ResolveValue(mat, fd) as float[];
                int off;
                if (resolved != null)
                {
                    off = fd.Type switch
                    {
                        FT.ColorChild => BuildColorTable(fbb, resolved),
                        FT.UvChild => BuildUvTable(fbb, resolved),
                        FT.GlowChild => BuildGlowTable(fbb, resolved),
                        FT.RgbaChild => BuildRgbaTable(fbb, resolved),
                        _ => 0,
                    };
                    if (off != 0) childTables[fd.Index] = off;
                }
                else
                {
                    // Empty child table placeholder for slots with no property value.
                    fbb.StartTable(0);
                    var emptyOff = fbb.EndTable();
                    if (emptyOff != 0) childTables[fd.Index] = emptyOff;
                }
            }

            // --- root table.  Walk schema slots; for each slot whose
            //    declared Type we support, emit the value (or skip if
            //    no property maps to it).
            //
            // Pass 1: decide which fields to emit.
            var emitFields = new HashSet<int>();

            foreach (var fd in schema)
            {
                switch (fd.Type)
                {
                    case FT.ColorChild or FT.UvChild or FT.GlowChild or FT.RgbaChild:
                        if (childTables.ContainsKey(fd.Index)) emitFields.Add(fd.Index);
                        break;
                    case FT.SubTable:
                        if (childOffsets.ContainsKey(fd.Index)) emitFields.Add(fd.Index);
                        break;
                    default:
                        // Skip shaderVariant (u8 field 0) on type 0x15 when it's zero.
                        if (shader == 0x15 && fd.Index == 0 && fd.PropName == "shaderVariant")
                        {
                            // Only a byte value is tested here; a non-byte or missing value counts
                            // as 0 and skips the slot.
                            var variantVal = ResolveValue(mat, fd) as byte? ?? 0;
                            if (variantVal == 0) break; // default, skip
                        }
                        var val = ResolveValue(mat, fd);
                        if (val != null)
                        {
                            if (fd.Type == FT.U64)
                            {
                                // A long is reinterpreted bit for bit, so -1 becomes
                                // ulong.MaxValue and is skipped for characters like the all-ones
                                // hash.
                                ulong hash = val is ulong ul ? ul : val is long l ? (ulong)l : 0ul;
                                // Characters leave 0 and all-ones references out of the file;
                                // VerifyBuiltBytes skips the same two values when the path is a
                                // character path.
                                if (isCharacter && (hash == 0 || hash == ulong.MaxValue))
                                    break; // skip NULL-REF hashes for character jmtl
                            }
                            emitFields.Add(fd.Index);
                        }
                        break;
                }
            }

            // Head shader variants: don't write shaderFlags if boolField14 is absent.
            if (shader == 0x17 || shader == 0x18)
            {
                // Slot 3 is kept only when slot 2 is also emitted on the 0x17 and 0x18 head
                // shaders.
                if (!emitFields.Contains(2) && emitFields.Contains(3))
                    emitFields.Remove(3);
            }

            // With nothing to emit, maxIdx stays 0 and the root still gets one vtable slot.
            int maxIdx = emitFields.Count > 0 ? emitFields.Max() : 0;
            // Extend slot range for unknown fields
            if (mat.JmtlUnknownFields != null)
            {
                // Unknown slots can sit above every schema slot, so the vtable must also cover
                // them.
                foreach (var u in mat.JmtlUnknownFields)
                    if (u.SlotIndex > maxIdx) maxIdx = u.SlotIndex;
            }
            // Build unknown child tables first (if any)
            var unknownChildOffsets = new Dictionary<int, int>();
            if (mat.JmtlUnknownFields != null)
            {
                foreach (var u in mat.JmtlUnknownFields)
                {
                    if (u.ChildSlots != null)
                    {
                        // Unknown child tables must be finished before the root StartTable, since
                        // a builder cannot nest tables.
                        unknownChildOffsets[u.SlotIndex] = BuildUnknownTableRecursive(fbb, u.ChildSlots);
                    }
                }
            }
            // Pass 2: write in descending index order
            fbb.StartTable(maxIdx + 1);
            // FlatBuffers tables are assembled here in descending slot order, the order the file
            // layout relies on; scalars go in before the unknown passthrough fields below.
            foreach (var fd in schema.Where(f => emitFields.Contains(f.Index)).OrderByDescending(f => f.Index))
            {
                var val = ResolveValue(mat, fd);
                switch (fd.Type)
                {
                    case FT.U64:
                        if (val is ulong u64)
                        {
                            // The default is the bitwise NOT of the value, so it can never equal
                            // the value and the slot is always written, including 0 and
                            // ulong.MaxValue.
                            fbb.AddUlong(fd.Index, u64, unchecked(~u64));
                        }
                        break;
                    case FT.F32:
                        if (val is float f)
                            fbb.AddFloat(fd.Index, f, double.NaN);
                        break;
                    case FT.Bool:
                        {
                            // Only byte and int values count; a bool or any other type reads as
                            // false, and the slot is still written because it is in emitFields.
                            bool b = val is byte bb ? bb != 0 : val is int ii && ii != 0;
                            // Passing !b as the default keeps false from being dropped as a
                            // default.
                            fbb.AddBool(fd.Index, b, !b);
                        }
                        break;
                    case FT.U8:
                        if (val is byte u8)
                        {
                            fbb.AddByte(fd.Index, u8, unchecked((byte)~u8));
                        }
                        break;
                    case FT.U16:
                        {
                            short sv = val is int iv ? (short)iv : val is byte bv ? bv : (short)0;
                            // An int beyond the short range is truncated by the cast; a missing or
                            // other-typed value writes 0.
                            fbb.AddShort(fd.Index, sv, unchecked((short)~sv));
                        }
                        break;
                    case FT.SubTable:
                        if (childOffsets.TryGetValue(fd.Index, out var sof))
                            fbb.AddOffset(fd.Index, sof, 0);
                        break;
                    case FT.ColorChild or FT.UvChild or FT.GlowChild or FT.RgbaChild:
                        if (childTables.TryGetValue(fd.Index, out var off))
                            fbb.AddOffset(fd.Index, off, 0);
                        break;
                }
            }

            // Write unknown fields that weren't already emitted
            if (mat.JmtlUnknownFields != null)
            {
                foreach (var u in mat.JmtlUnknownFields)
                {
                    // A schema field emitted at the same index wins; the passthrough value is
                    // dropped so the slot is not written twice.
                    if (emitFields.Contains(u.SlotIndex)) continue; // already handled
                    if (u.ChildSlots != null)
                    {
                        if (unknownChildOffsets.TryGetValue(u.SlotIndex, out var off))
                            fbb.AddOffset(u.SlotIndex, off, 0);
                        continue;
                    }
                    // Inline fields are picked by byte length; lengths other than 1, 2, 4 and 8
                    // fall through the switch and write nothing.
                    if (u.InlineBytes == null || u.InlineBytes.Length == 0) continue;
                    // Write inline unknown fields by byte size
                    switch (u.InlineBytes.Length)
                    {
                        case 1:
                            fbb.AddByte(u.SlotIndex, u.InlineBytes[0], unchecked((byte)~u.InlineBytes[0]));
                            break;
                        case 2:
                            {
                                // BitConverter reads in machine byte order, which matches the
                                // little-endian FlatBuffers layout only on little-endian hosts.
                                var sv16 = BitConverter.ToInt16(u.InlineBytes, 0);
                                fbb.AddShort(u.SlotIndex, sv16, unchecked((short)~sv16));
                            }
                            break;
                        case 4:
                            {
                                var iv32 = BitConverter.ToInt32(u.InlineBytes, 0);
                                fbb.AddInt(u.SlotIndex, iv32, ~iv32);
                            }
                            break;
                        case 3:
                            // 24-bit fields are not written
                            continue;
                        case 8:
                            var lv = BitConverter.ToInt64(u.InlineBytes, 0);
                            fbb.AddLong(u.SlotIndex, lv, ~lv);
                            break;
                    }
                }
            }

            int rootOff = fbb.EndTable();

            // Root wrapper table: invariant.
            fbb.StartTable(3);
            // The wrapper always has three slots: field 2 holds the root table offset and field 1
            // the shader byte widened to a short; field 0 is left empty.
            fbb.AddOffset(2, rootOff, 0);             // field[2] = JmtlRoot
            fbb.AddShort(1, shader, unchecked((short)~shader)); // shader byte as short
            // Finish writes "Mate" as the four-byte file identifier after the root offset.
            fbb.Finish(fbb.EndTable(), "Mate");

            return fbb.SizedByteArray();
        }


        /// <summary>A field counts as "default" when it can be omitted entirely
        /// (the engine treats missing property entries as defaults).  Omitting
        /// defaults keeps the schema-slot family in the natural order the
        /// parser expects — emitting them with explicit `0` values can shift
        /// positions in some of the game's strict parsers.</summary>
        private static bool IsDefault(FieldDef fd, object? val) =>
            fd.Type switch
            {
                FT.F32 when val is float f && fd.Default is float d => f == d,
                FT.Bool when val is bool b && fd.Default is bool d2 => b == d2,
                FT.Bool when val is bool bb && fd.Default == null => false,
                FT.U8 when val is byte u8 && fd.Default is byte d8 => u8 == d8,
                FT.U64 when val is ulong u64 => u64 == 0,
                _ => false,
            };

        // --- Child table helpers ------------------------------------------

        /// <summary>ColorChild table: 3 floats of rgb in [0,1] →
        /// 3 × (u8, ~u8) per R/G/B.
        ///
        /// Each channel byte is written with its bitwise NOT as the
        /// default, so it is always emitted. Channels that are NaN
        /// (or missing) are skipped.</summary>
        private static int BuildColorTable(FlatBufferBuilder fbb, float[] rgb)
        {
            fbb.StartTable(3);
            // Channels go in from 2 down to 0 to keep the descending slot order used for every
            // table.
            for (int i = 2; i >= 0; i--)
            {
                // Short arrays leave the missing channels out rather than writing zero.
                float v = i < rgb.Length ? rgb[i] : float.NaN;
                if (!float.IsNaN(v))
                {
                    // The value is clamped to [0,1] and then truncated, not rounded, so 0.5 gives
                    // 127 and 1.0 gives 255.
                    byte b = (byte)(Math.Clamp(v, 0f, 1f) * 255f);
                    fbb.AddByte(i, b, unchecked((byte)~b));
                }
            }
            return fbb.EndTable();
        }

        private static int BuildUvTable(FlatBufferBuilder fbb, float[] uv)
        {
            // All-zero UVs serialise as an empty table.
            if (uv.Length >= 1 && uv[0] != 0f || uv.Length >= 2 && uv[1] != 0f)
            {
                // 2 floats at 0/1
                fbb.StartTable(2);
                for (int i = 0; i < 2; i++)
                    fbb.AddFloat(i, i < uv.Length ? uv[i] : 0f, double.NaN);
                return fbb.EndTable();
            }
            fbb.StartTable(0);
            return fbb.EndTable();
        }

        private static int BuildGlowTable(FlatBufferBuilder fbb, float[] glow)
        {
            // 4 floats at 0/1/2/3
            fbb.StartTable(4);
            for (int i = 0; i < 4; i++)
                fbb.AddFloat(i, i < glow.Length ? glow[i] : 0f, double.NaN);
            return fbb.EndTable();
        }

        private static int BuildRgbaTable(FlatBufferBuilder fbb, float[] rgba)
        {
            // 4 × u8 at 0/1/2/3 — same pairing as ColorChild.
            fbb.StartTable(4);
            for (int i = 3; i >= 0; i--)
            {
                // Unlike ColorChild, missing channels are written as 0 instead of being left out.
                float v = i < rgba.Length ? rgba[i] : 0f;
                byte b = (byte)(Math.Clamp(v, 0f, 1f) * 255f);
                fbb.AddByte(i, b, unchecked((byte)~b));
            }
            return fbb.EndTable();
        }

        /// <summary>Hair type-specific inner sub-table writer. Picks the inner
        /// schema from the hairType property (defaults to 1):
        ///   Anisotropic (hairType=1): 23 fields (1..23)
        ///   Translucency (hairType=2): 11 fields
        ///   Romancandle (hairType=3): 16 fields (0..15)
        /// UvChild fields are built as their own sub-tables underneath this
        /// one; U64 refs are written inline. Returns 0 when nothing is set.</summary>
        private int BuildHairSubTable(FlatBufferBuilder fbb, MtlMaterial mat)
        {
            // Any numeric value is read, as the root's hairType slot reads it; a missing hairType
            // selects schema 1.
            int hairType = CoerceUShortAsInt(mat.Properties.FirstOrDefault(p => p.Name == "hairType")?.Value) as int? ?? 1;
            var innerSchema = GetHairInnerWriteSchema(hairType);

            // First pass: build any UvChild tables we'll reference.
            var childTables = new Dictionary<int, int>();
            foreach (var fd in innerSchema.Where(f => f.Type == FT.UvChild))
            {
                if (ResolveValue(mat, fd) is float[] uv)
                {
                    int off = BuildUvTable(fbb, uv);
                    // BuildUvTable always returns a finished table, including the empty one for
                    // all-zero UVs.
                    if (off != 0) childTables[fd.Index] = off;
                }
            }

            // Second pass: emit fields in descending order (FlatBuffers requirement).
            var innerEmit = new HashSet<int>();
            foreach (var fd in innerSchema)
            {
                switch (fd.Type)
                {
                    case FT.UvChild:
                        if (childTables.ContainsKey(fd.Index)) innerEmit.Add(fd.Index);
                        break;
                    default:
                        // Any non-null value makes the slot emitted, so an inner slot is never
                        // dropped for equalling a default.
                        if (ResolveValue(mat, fd) != null) innerEmit.Add(fd.Index);
                        break;
                }
            }
            // Returning 0 before StartTable leaves the builder with no open table, so the caller
            // can go on.
            if (innerEmit.Count == 0) return 0;

            int maxIdx = innerEmit.Max();
            // These inner tables must be complete before the root table starts, which is why
            // BuildJmtl builds them in its first pass.
            fbb.StartTable(maxIdx + 1);
            foreach (var fd in innerSchema.Where(f => innerEmit.Contains(f.Index)).OrderByDescending(f => f.Index))
            {
                var val = ResolveValue(mat, fd);
                switch (fd.Type)
                {
                    case FT.F32:
                        if (val is float f)
                            fbb.AddFloat(fd.Index, f, double.NaN);
                        break;
                    case FT.Bool:
                        {
                            bool b = val is byte bb ? bb != 0 : val is int ii && ii != 0;
                            fbb.AddBool(fd.Index, b, !b);
                        }
                        break;
                    case FT.U64:
                        if (val is ulong u64)
                            fbb.AddUlong(fd.Index, u64, unchecked(~u64));
                        break;
                    case FT.U8:
                        if (val is byte u8)
                            fbb.AddByte(fd.Index, u8, unchecked((byte)~u8));
                        break;
                    case FT.U16:
                        {
                            short sv = val is int iv ? (short)iv : val is byte bv ? bv : (short)0;
                            fbb.AddShort(fd.Index, sv, unchecked((short)~sv));
                        }
                        break;
                    case FT.UvChild:
                        if (childTables.TryGetValue(fd.Index, out var off))
                            fbb.AddOffset(fd.Index, off, 0);
                        break;
                }
            }
            return fbb.EndTable();
        }

        /// <summary>Per-hairType inner-property schema for hair sub-tables.</summary>
        private static List<FieldDef> GetHairInnerWriteSchema(int hairType) => hairType switch
        {
            // Anisotropic
            1 => new() {
                WF(1,  "g_autoVariation", FT.Bool),
                WF(2,  "g_hairVariation", FT.F32),
                WF(3,  "g_specKnockout",  FT.F32),
                WF(4,  "g_roughMult",     FT.F32),
                WF(5,  "g_hairNoise",     FT.F32),
                WF(6,  "g_noise",         FT.UvChild),
                WF(7,  "g_flowJitter",    FT.F32),
                WF(8,  "g_dyeHack",       FT.F32),
                WF(9,  "primeIntensity",  FT.F32),
                WF(10, "rimIntensity",    FT.F32),
                WF(11, "secondIntensity", FT.F32),
                WF(12, "primeShift",      FT.F32),
                WF(13, "primeWidth",      FT.F32),
                WF(14, "secondShift",     FT.F32),
                WF(15, "secondWidth",     FT.F32),
                WF(16, "rimShift",        FT.F32),
                WF(17, "rimWidth",        FT.F32),
                WF(18, "primeBright",     FT.F32),
                WF(19, "primeSat",        FT.F32),
                WF(20, "secondBright",    FT.F32),
                WF(21, "secondSat",       FT.F32),
                WF(22, "rimBright",       FT.F32),
                WF(23, "rimSat",          FT.F32),
            },
            // FurTranslucency — slots 2..10, 12, 14.
            2 => new() {
                WF(2,  "g_specKnockout", FT.F32),
                WF(3,  "g_roughMult",    FT.F32),
                WF(4,  "g_hairNoise",    FT.F32),
                WF(5,  "g_noise",        FT.UvChild),
                WF(6,  "g_flowJitter",   FT.F32),
                WF(7,  "g_hairIntensity",FT.F32),
                WF(8,  "g_hairR",        FT.F32),
                WF(9,  "g_hairShift",    FT.F32),
                WF(10, "g_hairTRT",      FT.F32),
                WF(12, "g_hairWrap",     FT.F32),
                WF(14, "g_variation",    FT.F32),
            },
            // Romancandle — 16 entries (slots 0..15).
            3 => new() {
                WF(0,  "g_fHairMeshPrm0", FT.F32),
                WF(1,  "g_fHairMeshPrm1", FT.F32),
                WF(2,  "g_fHairMeshPrm2", FT.F32),
                WF(3,  "g_fLineJitter",   FT.F32),
                WF(4,  "g_fLineJitX",     FT.F32),
                WF(5,  "g_fLineJitY",     FT.F32),
                WF(6,  "g_fRoughness",    FT.F32),
                WF(7,  "g_fMetallic",     FT.F32),
                WF(8,  "g_hairIntensity", FT.F32),
                WF(9,  "g_hairR",         FT.F32),
                WF(10, "g_hairShift",     FT.F32),
                WF(11, "g_hairTRT",       FT.F32),
                WF(12, "g_hairTT",        FT.F32),
                WF(13, "g_hairWrap",      FT.F32),
                WF(14, "nrMap@ref",       FT.U64),
                WF(15, "colorMap@ref",    FT.U64),
            },
            _ => new() {
                // Hair-family default: treat as Anisotropic (hairType=1)
                WF(1,  "g_autoVariation", FT.Bool),
                WF(2,  "g_hairVariation", FT.F32),
                WF(3,  "g_specKnockout", FT.F32), WF(4, "g_roughMult", FT.F32),
                WF(5,  "g_hairNoise",    FT.F32), WF(6, "g_noise", FT.UvChild),
                WF(7,  "g_flowJitter",   FT.F32), WF(8, "g_dyeHack", FT.F32),
                WF(9,  "primeIntensity", FT.F32), WF(10, "rimIntensity", FT.F32),
                WF(11, "secondIntensity",FT.F32), WF(12, "primeShift", FT.F32),
                WF(13, "primeWidth",     FT.F32), WF(14, "secondShift", FT.F32),
                WF(15, "secondWidth",    FT.F32), WF(16, "rimShift", FT.F32),
                WF(17, "rimWidth",       FT.F32), WF(18, "primeBright", FT.F32),
                WF(19, "primeSat",       FT.F32), WF(20, "secondBright", FT.F32),
                WF(21, "secondSat",      FT.F32), WF(22, "rimBright", FT.F32),
                WF(23, "rimSat",         FT.F32),
            },
        };

        // --- Shader-type byte from the string name -------------------------

        private static byte ResolveShaderType(MtlMaterial mat) => mat.Shader switch
        {
            "yCh_hairAniso"            => 0x01,
            "yCh_pbrTranslucency"      => 0x02,
            "yCh_emissive"             => 0x03,
            "yCh_glass"                => 0x04,
            "yCh_hologram"             => 0x05,
            "yCh_movieMask"            => 0x06,
            "yCh_water"                => 0x07,
            "yCh_twoLayer"             => 0x08,
            "yCh_twoLayerBlend"        => 0x09,
            "yCh_standardPBR"          => 0x0A,
            "yLightmapped"             => 0x0C,
            "yCh_eye"                  => mat.TemplateType == "Eyelash" ? (byte)0x14 : (byte)0x12,
            "yCh_caruncle"             => 0x13,
            "yCh_trans" or "yCh_gear"  => 0x15,
            "yCh_hair"                 => 0x16,
            "yCh_NPChair"              =>
                mat.Properties.Any(p => p.Name == "hairType") ? (byte)0x16 : (byte)0x0B,
            // yCh_head sub-variant: presence of eyeLidShadowDarkness selects 0x18.
            "yCh_head"                 =>
                mat.Properties.Any(p => p.Name == "eyeLidShadowDarkness") ? (byte)0x18 : (byte)0x17,
            "yCh_skin"                 => 0x19,
            "yCh_Teeth"                => 0x1A,
            // 0x1B = fur, 0x1D = shell fur, 0x1C = mesh hair / roman candle.
            "yCh_fur"                  => 0x1B,
            "yCh_shellFur"             => 0x1D,
            "yCh_hairMesh" or "yCh_romanCandle" => 0x1C,
            // yPBR shares the type-0x15 layout.
            "yPBR"                     => 0x15,
            // Synthesized "yCh_type0xHH" sentinels: parse the hex byte back out.
            _ when mat.Shader?.StartsWith("yCh_type0x") == true
                => byte.Parse(mat.Shader.AsSpan(10), NumberStyles.HexNumber),
            _ => 0x15,
        };

        /// <summary>
        /// WF defines a field with no default; WFd carries an explicit one, which IsDefault
        /// compares against.
        /// </summary>
        private static FieldDef WF(int i, string n, FT t) => new(i, n, t, null);
        private static FieldDef WFd(int i, string n, FT t, object? d) => new(i, n, t, d);

    }
}
