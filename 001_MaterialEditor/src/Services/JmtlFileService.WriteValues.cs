/*
 * Maps a material's properties onto typed write fields and picks the value each field will carry.
 * InferWriteSchema builds one field per property, in property order. ResolveValue looks each field
 * up by name through FindProp, which falls back to the alias table, and converts the raw value
 * with a Coerce helper. Every helper first passes the value through UnwrapJsonElement, so
 * deserialized JsonElement values match the CLR type patterns. Colour and UV fields are assembled
 * from component properties by ResolveColor and ResolveUv, which try naming conventions in a fixed
 * order and stop at the first that matches; anything not found or not convertible resolves to
 * null.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MaterialEditor.Models;

namespace MaterialEditor.Services;

/// <summary>
/// Writer for .jmtl / .mtl files: resolves the value each write field takes from a material.
/// </summary>
public partial class JmtlFileService
{
    /// <summary>
    /// Build verification switch (OFF by default).
    /// </summary>
    public static bool EnableBuildVerification { get; set; } = false;

    /// <summary>Alias table — editor canonical name to probed JMTL name.</summary>
    private static readonly Dictionary<string, string> PropNameAliases = new()
    {
        // Game JMTL uses g_nrmMap. Editor historically wrote nrMap@ref.
        ["nrMap@ref"] = "g_nrmMap@ref",
    };

    /// <summary>
    /// Index is the position the field gets in the write order, and PropName is the key later
    /// looked up in the material.
    /// </summary>
    private record FieldDef(int Index, string PropName, FT Type, object? Default = null);

    private static List<FieldDef> InferWriteSchema(MtlMaterial mat)
    {
        var cols = new List<FieldDef>();
        int idx = 0;
        foreach (var p in mat.Properties)
        {
            // Vec4 properties are later read as a raw float[] through the GlowChild path; every
            // unlisted property type falls to F32, so a string value later coerces to null.
            var type = p.Type switch
            {
                MtlPropertyType.Bool => FT.Bool,
                MtlPropertyType.Hash => FT.U64,
                MtlPropertyType.Vec4 => FT.GlowChild,

                _ => FT.F32,
            };
            // idx is post-incremented, so indices run 0, 1, 2… in the order of mat.Properties.
            cols.Add(WF(idx++, p.Name, type));
        }
        return cols;
    }

    private static MtlPropertyValue? FindProp(MtlMaterial mat, string name)
    {
        // The match is exact and case-sensitive, and with duplicate names the first property wins.
        var p = mat.Properties.FirstOrDefault(p => p.Name == name);
        if (p != null) return p;

        // Aliases are read-side name translations only.
        if (PropNameAliases.TryGetValue(name, out string? alias))
        {
            // The alias is only tried when the exact name is absent, so "nrMap@ref" finds a
            // property stored as "g_nrmMap@ref".
            var alt = mat.Properties.FirstOrDefault(x => x.Name == alias);
            if (alt != null) return alt;
        }

        return null;
    }

    private static object? ResolveValue(MtlMaterial mat, FieldDef fd)
    {
        // The U64 case also requires the property to be typed Hash; a float or string value, or
        // any other property type, gives null.
        return fd.Type switch
        {
            // A hash stored as a signed number keeps its bits, so -1 is the all-ones hash.
            FT.U64 => FindProp(mat, fd.PropName) is MtlPropertyValue p && p.Type == MtlPropertyType.Hash
                ? UnwrapJsonElement(p.Value) switch { ulong u => u, long l => (ulong)l, int i => (ulong)i, _ => null }
                : null,
            FT.F32 => CoerceFloat(FindProp(mat, fd.PropName)?.Value),
            FT.Bool => CoerceBool(FindProp(mat, fd.PropName)?.Value),
            FT.U8 => fd.PropName switch
            {

                "shaderVariant" => mat.Flags.AlphaTest != 0 ? (byte)2 : mat.Flags.AlphaBlend != 0 ? (byte)1 : (byte)0,
                _ => CoerceByte(FindProp(mat, fd.PropName)?.Value),
            },
            FT.U16 => fd.PropName switch
            {

                "hairType" => CoerceUShortAsInt(mat.Properties.FirstOrDefault(p => p.Name == "hairType")?.Value) ?? 1,
                _ => CoerceUShortAsInt(FindProp(mat, fd.PropName)?.Value),
            },

            FT.ColorChild => ResolveColor(mat, fd.PropName),
            FT.UvChild => ResolveUv(mat, fd.PropName),
            FT.GlowChild => UnwrapJsonElement(FindProp(mat, fd.PropName)?.Value) is float[] f ? f : null,
            FT.RgbaChild => UnwrapJsonElement(FindProp(mat, fd.PropName)?.Value) is float[] r ? r : null,
            _ => null,
        };
    }

    /// <summary>
    /// Values may arrive as JsonElement instances instead of CLR primitives.
    /// Normalise them back to CLR primitives here before coercing, otherwise
    /// the is float / is int / etc. pattern matches below fall through to null.
    /// </summary>
    private static object? UnwrapJsonElement(object? v)
    {
        if (v is not System.Text.Json.JsonElement el) return v;
        if (el.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            // Number kinds are tried narrowest first: 3 comes back as int, 5000000000 as ulong,
            // -5000000000 as long, and 0.5 only succeeds as float.
            if (el.TryGetInt32(out int i)) return i;
            if (el.TryGetUInt64(out ulong u)) return u;
            if (el.TryGetInt64(out long l)) return l;
            if (el.TryGetSingle(out float f)) return f;
            return null;
        }
        // Null, Object and Undefined kinds all unwrap to null.
        return el.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.String => el.GetString(),
            System.Text.Json.JsonValueKind.Array => UnwrapArray(el),
            _ => null,
        };
    }

    private static float[]? UnwrapArray(System.Text.Json.JsonElement arr)
    {
        // Emit a JSON array as a float[]; non-numeric elements become 0.
        var n = arr.GetArrayLength();
        var list = new System.Collections.Generic.List<float>(n);
        foreach (var item in arr.EnumerateArray())
        {
            // Non-numeric elements become 0 so the array keeps its length and positions, e.g.
            // [1,"a",3] becomes {1,0,3}.
            if (item.ValueKind == System.Text.Json.JsonValueKind.Number && item.TryGetSingle(out float f))
                list.Add(f);
            else
                list.Add(0f);
        }
        return list.ToArray();
    }

    private static object? CoerceFloat(object? v)
    {
        v = UnwrapJsonElement(v);
        // A bool becomes 1f or 0f; a string or array gives null, so the field resolves to no
        // value.
        return v switch
        {
            float fv => fv,
            double d => (float)d,
            int iv => (float)iv,
            long lv => (float)lv,
            ulong ulv => (float)ulv,
            byte bv => (float)bv,
            short sv => (float)sv,
            bool b => b ? 1f : 0f,
            _ => null,
        };
    }

    private static object? CoerceBool(object? v)
    {
        v = UnwrapJsonElement(v);
        // The result is a byte 0 or 1, not a bool, and any non-zero number counts as true, e.g.
        // 0.5f gives 1.
        return v switch
        {
            int i => (byte)(i != 0 ? 1 : 0),
            bool b => (byte)(b ? 1 : 0),
            byte b => (byte)(b != 0 ? 1 : 0),
            long l => (byte)(l != 0 ? 1 : 0),
            ulong u => (byte)(u != 0 ? 1 : 0),
            float f => (byte)(f != 0f ? 1 : 0),
            double d => (byte)(d != 0.0 ? 1 : 0),
            _ => null,
        };
    }

    private static object? CoerceByte(object? v)
    {
        v = UnwrapJsonElement(v);
        // The casts truncate rather than clamp, so in an unchecked context an int 300 becomes 44.
        return v switch
        {
            int i => (byte)i,
            byte b => b,
            long l => (byte)l,
            ulong u => (byte)u,
            float f => (byte)f,
            double d => (byte)d,
            bool b => (byte)(b ? 1 : 0),
            _ => null,
        };
    }

    private static object? CoerceUShortAsInt(object? v)
    {
        v = UnwrapJsonElement(v);
        // Despite the name, the result is an int with no range check, so 70000 stays 70000.
        return v switch
        {
            int i => i,
            byte b => (int)b,
            long l => (int)l,
            ulong u => (int)u,
            short s => s,
            float f => (int)f,
            double d => (int)d,
            _ => null,
        };
    }

    private static float[]? ResolveColor(MtlMaterial mat, string baseName)
    {

        // The exact name baseName+"R" is tried first; failing that, any name that starts with
        // baseName and ends in "R" is taken, e.g. "tintColorR" for "tint".
        var r = mat.Properties.FirstOrDefault(p => p.Name == baseName + "R") ?? mat.Properties.FirstOrDefault(p => p.Name.StartsWith(baseName) && p.Name.EndsWith("R"));
        var g = mat.Properties.FirstOrDefault(p => p.Name == baseName + "G") ?? mat.Properties.FirstOrDefault(p => p.Name.StartsWith(baseName) && p.Name.EndsWith("G"));
        var b = mat.Properties.FirstOrDefault(p => p.Name == baseName + "B") ?? mat.Properties.FirstOrDefault(p => p.Name.StartsWith(baseName) && p.Name.EndsWith("B"));
        // Once any one component is found, missing ones become NaN: only tintR = 0.5 gives {0.5,
        // NaN, NaN}.
        if (r != null || g != null || b != null)
            return new[] { CoerceFloat(r?.Value) is float f1 ? f1 : float.NaN, CoerceFloat(g?.Value) is float f2 ? f2 : float.NaN, CoerceFloat(b?.Value) is float f3 ? f3 : float.NaN };

        var prop = mat.Properties.FirstOrDefault(p => p.Name == baseName);
        // A merged array must have at least three elements, and any beyond the third are dropped.
        if (UnwrapJsonElement(prop?.Value) is float[] arr && arr.Length >= 3)
            return new[] { arr[0], arr[1], arr[2] };
        return null;
    }

    private static float[]? ResolveUv(MtlMaterial mat, string baseName)
    {
        //   <baseName>X/U + <baseName>Y/V  per-slot pair
        //   PbrUvScrollX/Y or g_detailMapU/V
        //   name with one U/X or V/Y removed equals <baseName>
        //   <baseName>U<rest>/<baseName>V<rest>
        //   <baseName>  merged vector (float[2] fallback)

        var vU = mat.Properties.FirstOrDefault(p => p.Name == baseName + "X" || p.Name == baseName + "U");
        // A component missing from a found pair becomes 0, not NaN as in colours.
        var vV = mat.Properties.FirstOrDefault(p => p.Name == baseName + "Y" || p.Name == baseName + "V");
        if (vU != null || vV != null)
            return new[] { CoerceFloat(vU?.Value) is float fu ? fu : 0f, CoerceFloat(vV?.Value) is float fv ? fv : 0f };

        // These fixed names are checked whatever baseName is, so any UV field without its own pair
        // picks them up.
        vU = mat.Properties.FirstOrDefault(p => p.Name == "PbrUvScrollX" || p.Name == "g_detailMapU");
        vV = mat.Properties.FirstOrDefault(p => p.Name == "PbrUvScrollY" || p.Name == "g_detailMapV");
        if (vU != null || vV != null)
            return new[] { CoerceFloat(vU?.Value) is float f1 ? f1 : 0f, CoerceFloat(vV?.Value) is float f2 ? f2 : 0f };

        // Only the first occurrence of the letter is removed, and the match is case-sensitive:
        // "uvScaleU" loses its final 'U' and matches "uvScale".
        vU = mat.Properties.FirstOrDefault(p => RemoveFirstChar(p.Name, 'U') == baseName || RemoveFirstChar(p.Name, 'X') == baseName);
        vV = mat.Properties.FirstOrDefault(p => RemoveFirstChar(p.Name, 'V') == baseName || RemoveFirstChar(p.Name, 'Y') == baseName);
        if (vU != null || vV != null)
            return new[] { CoerceFloat(vU?.Value) is float f1 ? f1 : 0f, CoerceFloat(vV?.Value) is float f2 ? f2 : 0f };
        // <baseName> followed directly by U/X or V/Y.
        vU = mat.Properties.FirstOrDefault(p =>
            p.Name.Length > baseName.Length && p.Name.StartsWith(baseName) && (p.Name[baseName.Length] == 'U' || p.Name[baseName.Length] == 'X'));
        vV = mat.Properties.FirstOrDefault(p =>
            p.Name.Length > baseName.Length && p.Name.StartsWith(baseName) && (p.Name[baseName.Length] == 'V' || p.Name[baseName.Length] == 'Y'));
        if (vU != null || vV != null)
            return new[] { CoerceFloat(vU?.Value) is float f1 ? f1 : 0f, CoerceFloat(vV?.Value) is float f2 ? f2 : 0f };

        var prop = mat.Properties.FirstOrDefault(p => p.Name == baseName);
        // The last fallback is a merged array of at least two elements; only the first two are
        // used.
        if (UnwrapJsonElement(prop?.Value) is float[] arr && arr.Length >= 2)
            return new[] { arr[0], arr[1] };
        return null;
    }

    private static string? RemoveFirstChar(string s, char c)
    {
        // IndexOf with a char is ordinal and case-sensitive; null is returned when the letter is
        // absent, so the caller's name comparison fails.
        int i = s.IndexOf(c);
        return i < 0 ? null : s.Remove(i, 1);
    }
}
