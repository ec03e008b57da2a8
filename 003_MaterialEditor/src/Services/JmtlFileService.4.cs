using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MaterialEditor.Models;

namespace MaterialEditor.Services
{
    public partial class JmtlFileService
    {
        /// <summary>
        /// Switch for verifying a material's values after it has been written. Off by default.
        /// </summary>
        public static bool EnableBuildVerification { get; set; } = false;

        /// <summary>
        /// Aliases for property names where MTL uses a different name than JMTL.
        /// </summary>
        private static readonly Dictionary<string, string> PropNameAliases = new Dictionary<string, string>
        {
            ["nrMap@ref"] = "g_nrmMap@ref",
        };

        private record FieldDef(int Index, string PropName, FT Type, object Default = null);

        /// <summary>
        /// Infers a JMTL schema from an MTL material's properties.
        /// Used when saving a new MTL material that doesn't have a JMTL sidecar.
        /// </summary>
        private static List<FieldDef> InferWriteSchema(MtlMaterial mat)
        {
            var schema = new List<FieldDef>();
            int idx = 0;
            foreach (var prop in mat.Properties)
            {
                FT type = prop.Type switch
                {
                    MtlPropertyType.Bool => FT.Bool,
                    MtlPropertyType.Vec4 => FT.GlowChild,
                    MtlPropertyType.Hash => FT.U64,
                    _ => FT.F32, // All other property types are stored as F32
                };
                // Indices follow the order of mat.Properties, so reordering the properties changes
                // each field's index.
                schema.Add(WF(idx++, prop.Name, type));
            }
            return schema;
        }

        private static MtlPropertyValue FindProp(MtlMaterial mat, string name)
        {
            // An exact, case-sensitive match beats the alias. The alias maps a JMTL name to an MTL
            // name only in that direction.
            var hit = mat.Properties.FirstOrDefault(p => p.Name == name);
            if (hit != null) return hit;
            // Check alias: JMTL name may be an alias of an MTL name
            if (PropNameAliases.TryGetValue(name, out var alias))
                return mat.Properties.FirstOrDefault(p => p.Name == alias);
            return null;
        }

        private static object ResolveValue(MtlMaterial mat, FieldDef fd)
        {
            switch (fd.Type)
            {
                case FT.U64:
                    var hashProp = FindProp(mat, fd.PropName);
                    // A hash is written only when the property is typed Hash and its value is a
                    // boxed ulong; a long or JsonElement value gives null.
                    return hashProp?.Type == MtlPropertyType.Hash && hashProp.Value is ulong hashValue ? (object)hashValue : null;

                case FT.F32:
                    return CoerceFloat(FindProp(mat, fd.PropName)?.Value);

                case FT.Bool:
                    return CoerceBool(FindProp(mat, fd.PropName)?.Value);

                case FT.U8:
                    // The variant comes from the flags, not from a property. AlphaTest wins over
                    // AlphaBlend: both set gives 2, only AlphaBlend gives 1, and neither gives 0.
                    if (fd.PropName == "shaderVariant")
                        return (byte)(mat.Flags.AlphaTest != 0 ? 2 : mat.Flags.AlphaBlend != 0 ? 1 : 0);
                    return CoerceByte(FindProp(mat, fd.PropName)?.Value);

                case FT.U16:
                    if (fd.PropName == "hairType")
                        return FindProp(mat, "hairType")?.Value is int hv ? hv : 1;
                    return CoerceUShortAsInt(FindProp(mat, fd.PropName)?.Value);

                case FT.ColorChild:
                    return ResolveColor(mat, fd.PropName);

                case FT.UvChild:
                    return ResolveUv(mat, fd.PropName);

                case FT.GlowChild:
                    return FindProp(mat, fd.PropName)?.Value as float[];

                case FT.RgbaChild:
                    return FindProp(mat, fd.PropName)?.Value as float[];

                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts a System.Text.Json.JsonElement to its underlying CLR value.
        /// Used when values were deserialized with JsonSerializer,
        /// which wraps every property value in JsonElement instead of leaving them as int/double/etc.
        /// If the input is not a JsonElement, returns it unchanged.
        /// </summary>
        private static object UnwrapJsonElement(object value)
        {
            if (value is not JsonElement je) return value;
            switch (je.ValueKind)
            {
                case JsonValueKind.Number:
                    // Order matters. Int32 comes first so small numbers come back as int, which
                    // the int arms of the coercers expect. UInt64 precedes Int64 so values above
                    // long.MaxValue keep all their bits. For example, 5 gives int, 3000000000
                    // gives ulong, -3000000000 gives long and 1.5 gives float.
                    if (je.TryGetInt32(out var i)) return i;
                    if (je.TryGetUInt64(out var u)) return u;
                    if (je.TryGetInt64(out var l)) return l;
                    if (je.TryGetSingle(out var f)) return f;
                    return null;
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.String: return je.GetString();
                case JsonValueKind.Array: return UnwrapArray(je);
                default: return null;
            }
        }

        private static float[] UnwrapArray(JsonElement arr)
        {
            // Non-numeric items become 0 so the result keeps the source length: [1, "x", 2] gives
            // [1, 0, 2].
            var outList = new List<float>(arr.GetArrayLength());
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Number && item.TryGetSingle(out var f))
                    outList.Add(f);
                else
                    outList.Add(0f);
            }
            return outList.ToArray();
        }

        /// <summary>
        /// Strings, arrays and null give null rather than 0, so an unusable value stays
        /// distinguishable from zero.
        /// </summary>
        private static object CoerceFloat(object v)
        {
            v = UnwrapJsonElement(v);
            return v switch
            {
                float f => f,
                double d => (float)d,
                int i => (float)i,
                long l => (float)l,
                ulong ul => (float)ul,
                byte b => (float)b,
                short s => (float)s,
                bool b => b ? 1f : 0f,
                _ => null
            };
        }

        /// <summary>
        /// The result is a byte 0 or 1, not a bool. Any nonzero number, NaN included, gives 1.
        /// </summary>
        private static object CoerceBool(object v)
        {
            v = UnwrapJsonElement(v);
            return v switch
            {
                bool b => (byte)(b ? 1 : 0),
                int i => (byte)(i != 0 ? 1 : 0),
                byte b => (byte)(b != 0 ? 1 : 0),
                long l => (byte)(l != 0 ? 1 : 0),
                ulong ul => (byte)(ul != 0 ? 1 : 0),
                float f => (byte)(f != 0f ? 1 : 0),
                double d => (byte)(d != 0 ? 1 : 0),
                _ => null
            };
        }

        /// <summary>
        /// Unchecked casts keep only the low byte, so 300 gives 44 and -1 gives 255. Strings give
        /// null.
        /// </summary>
        private static object CoerceByte(object v)
        {
            v = UnwrapJsonElement(v);
            return v switch
            {
                int i => (byte)i,
                byte b => b,
                long l => (byte)l,
                ulong ul => (byte)ul,
                float f => (byte)f,
                double d => (byte)d,
                bool b => (byte)(b ? 1 : 0),
                _ => null
            };
        }

        /// <summary>
        /// Values are not clamped to the ushort range: 70000 stays 70000, and long or ulong values
        /// keep only their low 32 bits.
        /// </summary>
        private static object CoerceUShortAsInt(object v)
        {
            v = UnwrapJsonElement(v);
            return v switch
            {
                int i => i,
                byte b => (int)b,
                long l => (int)l,
                ulong ul => (int)ul,
                short s => (int)s,
                float f => (int)f,
                double d => (int)d,
                _ => null
            };
        }

        private static float[] ResolveColor(MtlMaterial mat, string baseName)
        {
            // Try baseName + "R/G/B" first (3D format: g_customColor_R, g_customColor_G, g_customColor_B)
            var r = mat.Properties.FirstOrDefault(p => p.Name == baseName + "R") ??
                    mat.Properties.FirstOrDefault(p => p.Name.StartsWith(baseName) && p.Name.EndsWith("R"));
            var g = mat.Properties.FirstOrDefault(p => p.Name == baseName + "G") ??
                    mat.Properties.FirstOrDefault(p => p.Name.StartsWith(baseName) && p.Name.EndsWith("G"));
            var b = mat.Properties.FirstOrDefault(p => p.Name == baseName + "B") ??
                    mat.Properties.FirstOrDefault(p => p.Name.StartsWith(baseName) && p.Name.EndsWith("B"));

            // One channel found is enough. Missing channels become NaN, not 0 as in ResolveUv, so
            // only R = 0.5 gives [0.5, NaN, NaN].
            if (r != null || g != null || b != null)
                return new[] { CoerceFloat(r?.Value) is float rv ? rv : float.NaN,
                               CoerceFloat(g?.Value) is float gv ? gv : float.NaN,
                               CoerceFloat(b?.Value) is float bv ? bv : float.NaN };

            // Fallback: single Vec3/Vec4 property with this name
            var vecProp = mat.Properties.FirstOrDefault(p => p.Name == baseName)?.Value as float[];
            // A Vec4 loses its fourth component, and an array shorter than three gives null.
            if (vecProp != null && vecProp.Length >= 3) return new[] { vecProp[0], vecProp[1], vecProp[2] };

            return null;
        }

        /// <summary>
        /// The forms are tried in order, and the first one that yields any component wins. A
        /// missing component becomes 0, and null is returned when no form matches.
        /// </summary>
        private static float[] ResolveUv(MtlMaterial mat, string baseName)
        {
            // Try baseName + "X/Y" first (3D format: g_sampler0UvTransform_X, g_sampler0UvTransform_Y)
            var x = mat.Properties.FirstOrDefault(p => p.Name == baseName + "X" || p.Name == baseName + "U");
            var y = mat.Properties.FirstOrDefault(p => p.Name == baseName + "Y" || p.Name == baseName + "V");

            if (x != null || y != null)
                return new[] { CoerceFloat(x?.Value) is float xv ? xv : 0f,
                               CoerceFloat(y?.Value) is float yv ? yv : 0f };

            // Alias: JMTL uses UvTransform*/sampler0UvTransform* but MTL uses PbrUvScroll*/g_detailMapU/V
            x = mat.Properties.FirstOrDefault(p => p.Name == "PbrUvScrollX" || p.Name == "g_detailMapU");
            y = mat.Properties.FirstOrDefault(p => p.Name == "PbrUvScrollY" || p.Name == "g_detailMapV");
            if (x != null || y != null)
                return new[] { CoerceFloat(x?.Value) is float xv ? xv : 0f,
                               CoerceFloat(y?.Value) is float yv ? yv : 0f };

            // Fallback: 2D format (single g_detailMapU/V, no suffix)
            x = mat.Properties.FirstOrDefault(p =>
                RemoveFirstChar(p.Name, 'U') == baseName || RemoveFirstChar(p.Name, 'X') == baseName);
            y = mat.Properties.FirstOrDefault(p =>
                RemoveFirstChar(p.Name, 'V') == baseName || RemoveFirstChar(p.Name, 'Y') == baseName);

            if (x != null || y != null)
                return new[] { CoerceFloat(x?.Value) is float xv ? xv : 0f,
                               CoerceFloat(y?.Value) is float yv ? yv : 0f };

            // Try baseName + char format (e.g. "sampler0UvTransformU" → baseName "sampler0UvTransform", char 'U')
            x = mat.Properties.FirstOrDefault(p =>
                p.Name.Length > baseName.Length && p.Name.StartsWith(baseName) &&
                (p.Name[baseName.Length] == 'U' || p.Name[baseName.Length] == 'X'));
            y = mat.Properties.FirstOrDefault(p =>
                p.Name.Length > baseName.Length && p.Name.StartsWith(baseName) &&
                (p.Name[baseName.Length] == 'V' || p.Name[baseName.Length] == 'Y'));
            if (x != null || y != null)
                return new[] { CoerceFloat(x?.Value) is float xv ? xv : 0f,
                               CoerceFloat(y?.Value) is float yv ? yv : 0f };

            // Fallback: single Vec2 property (UV baked into one Vec2)
            var vecProp = mat.Properties.FirstOrDefault(p => p.Name == baseName)?.Value as float[];
            // Components beyond the first two are dropped.
            if (vecProp != null && vecProp.Length >= 2) return new[] { vecProp[0], vecProp[1] };

            return null;
        }

        private static string RemoveFirstChar(string s, char c)
        {
            var idx = s.IndexOf(c);
            if (idx < 0) return null;
            return s.Remove(idx, 1);
        }

        /// <summary>
        /// Probes the model directory's Textures folders for facepaint DDS files.
        /// Returns whether a facepaint color texture exists; hasNormal reports a facepaint normal texture.
        /// </summary>
        private static bool DetectFacepaintTexture(string modelDir, out bool hasNormal)
        {
            bool foundNormal = false, foundColor = false;
            try
            {
                void Scan(string folder)
                {
                    if (!Directory.Exists(folder)) return;
                    foreach (var dds in Directory.EnumerateFiles(folder, "*.dds", SearchOption.TopDirectoryOnly))
                    {
                        var stem = Path.GetFileNameWithoutExtension(dds).ToLowerInvariant();
                        if (stem.Contains("facepaint") || stem.Contains("_fp_") ||
                            stem.EndsWith("_fp") || stem.StartsWith("fp_"))
                        {
                            // Normal suffixes take precedence, so each facepaint file counts as
                            // either normal or color, never both; "face_fp_nrm" sets only the
                            // normal flag.
                            if (stem.EndsWith("_nrm") || stem.EndsWith("_normal") || stem.EndsWith("_n") ||
                                stem.EndsWith("_nm") || stem.Contains("_nrm_") || stem.Contains("_normal_"))
                                foundNormal = true;
                            else
                                foundColor = true;
                        }
                    }
                }
                // The plain Textures folder is scanned here and excluded from the loop below, so
                // it is not scanned twice. Sibling folders such as "Textures_2" are scanned after
                // it.
                Scan(Path.Combine(modelDir, "Textures"));
                foreach (var dir in Directory.EnumerateDirectories(modelDir))
                {
                    var name = Path.GetFileName(dir);
                    if (name.StartsWith("Textures", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("Textures", StringComparison.OrdinalIgnoreCase))
                        Scan(dir);
                }
            }
            catch { }
            // Any IO error ends the scan silently, and flags found before the error are still
            // returned.
            hasNormal = foundNormal;
            return foundColor;
        }

        private static bool IsFacepaintTexture(string modelDir, ref bool? cachedHasFacepaint, ref bool cachedHasFacepaintNormal, out bool hasNormal)
        {
            // The cache is not keyed by modelDir, so both ref slots must belong to one model. Once
            // filled, later calls return the first result without touching the disk.
            if (!cachedHasFacepaint.HasValue)
                // cache both the color texture presence and the normal texture presence
                cachedHasFacepaint = DetectFacepaintTexture(modelDir, out cachedHasFacepaintNormal);
            hasNormal = cachedHasFacepaintNormal;
            return cachedHasFacepaint.Value;
        }

        /// <summary>
        /// One candidate JMTL&lt;-&gt;MTL field considered during baking, with the old and new hash,
        /// the reason for the decision and the target path.
        /// </summary>
        public readonly partial struct BakeDecision : IEquatable<BakeDecision>
        {
            public BakeDecision(string Slot, string Field, ulong OldHash, ulong NewHash, string Reason, string TargetPath)
            {
                this.Slot = Slot;
                this.Field = Field;
                this.OldHash = OldHash;
                this.NewHash = NewHash;
                this.Reason = Reason;
                this.TargetPath = TargetPath;
            }

            public string Slot { get; init; }

            public string Field { get; init; }
        }
    }
}
