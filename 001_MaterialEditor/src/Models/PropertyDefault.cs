using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MaterialEditor.Models;

/// <summary>
/// A property default value carrying its own computation method and sample count.
/// Used in ShaderProfile so each property stores its provenance.
/// </summary>
[JsonConverter(typeof(PropertyDefaultConverter))]
public class PropertyDefault
{
    public string Name { get; set; } = string.Empty;
    public MtlPropertyType Type { get; set; }
    public object? Value { get; set; }

    /// <summary>
    /// How this default was computed: "template", "average", "first", "most_common".
    /// Null or "template" for template-derived defaults.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? ComputationMethod { get; set; } = "template";

    /// <summary>Number of observations this default was computed from.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int SampleCount { get; set; } = 1;
}

/// <summary>
/// Custom JSON converter for PropertyDefault that ensures correct deserialization
/// for both profile.json and shader_types.json, regardless of shared JsonSerializerOptions state.
///
/// Profile.json structure (top-level Defaults):
///   "HairColorMap": { "Name": "HairColorMap", "Type": "String", "Value": "poster_flood4_character_eye_lash_poster.png" }
///   Type is an enum string name (Int, Float, Bool, String, Vec2, Vec3, Vec4, Hash).
///
/// shader_types.json structure:
///   "g_Specular": { "Type": 1, "Name": "g_Specular", "DefaultValue": { "Value": [1,1,1,0], "ComputationMethod": "average", "SampleCount": 0 } }
///   Type is an integer.
///
/// On write: Type is written as a string when a JsonStringEnumConverter is registered, otherwise as an integer.
/// On read: Accepts both string names and integer values for Type.
/// </summary>
public class PropertyDefaultConverter : JsonConverter<PropertyDefault>
{
    public override PropertyDefault? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole object from the reader, so the reader is left past it even
        // if fields are ignored below.
        using var doc = JsonDocument.ParseValue(ref reader);
        var el = doc.RootElement;

        // Fields absent from the JSON keep these defaults: Name "", Type the enum default,
        // ComputationMethod "template", SampleCount 1.
        var result = new PropertyDefault();

        // Read Type — accepts string name or integer
        foreach (var prop in el.EnumerateObject())
        {
            // Type is resolved in a separate first pass so Value can be parsed by type whatever
            // order the keys appear in. Only the first Type or type key counts.
            if (prop.NameEquals("Type") || prop.NameEquals("type"))
            {
                result.Type = DeserializeType(prop.Value);
                break;
            }
        }

        // Read Name
        foreach (var prop in el.EnumerateObject())
        {
            if (prop.NameEquals("Name") || prop.NameEquals("name"))
            {
                // A non-string Name, such as a number, becomes "" instead of throwing.
                result.Name = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : "";
            }
            else if (!prop.NameEquals("Type") && !prop.NameEquals("type"))
            {
                if (prop.NameEquals("Value") || prop.NameEquals("value"))
                {
                    // Keys other than these, for example "DefaultValue", are skipped silently.
                    result.Value = DeserializeValue(prop.Value, result.Type);
                }
                else if (prop.NameEquals("ComputationMethod") || prop.NameEquals("computationMethod"))
                {
                    result.ComputationMethod = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString() ?? "template"
                        : "template";
                }
                else if (prop.NameEquals("SampleCount") || prop.NameEquals("sampleCount"))
                {
                    // A fractional or out-of-range SampleCount leaves the default of 1 in place.
                    if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var sc))
                        result.SampleCount = sc;
                }
            }
        }

        return result;
    }

    public override void Write(Utf8JsonWriter writer, PropertyDefault value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("Name", value.Name);

        // If the options contain JsonStringEnumConverter, write Type as string
        // so it doesn't conflict with that converter registered for the enum.
        bool hasStringEnumConverter = false;
        // Only the options' own converter list is checked; an enum converter attached by attribute
        // is not seen here.
        foreach (var c in options.Converters)
        {
            if (c is JsonStringEnumConverter)
            {
                hasStringEnumConverter = true;
                break;
            }
        }

        if (hasStringEnumConverter)
        {
            writer.WriteString("Type", value.Type.ToString());
        }
        else
        {
            writer.WriteNumber("Type", (int)value.Type);
        }

        writer.WritePropertyName("Value");
        WriteValue(writer, value.Value, value.Type);

        if (value.ComputationMethod != null)
            writer.WriteString("ComputationMethod", value.ComputationMethod);
        // A SampleCount of 1 is not written, since an omitted SampleCount reads back as 1.
        if (value.SampleCount != 1)
            writer.WriteNumber("SampleCount", value.SampleCount);

        writer.WriteEndObject();
    }

    /// <summary>
    /// Deserializes the Type field. Accepts both string names and integer values.
    /// </summary>
    private static MtlPropertyType DeserializeType(JsonElement el)
    {
        // String name: "Int", "Float", "Bool", "String", "Vec2", "Vec3", "Vec4", "Hash"
        if (el.ValueKind == JsonValueKind.String)
        {
            // Matching is case-insensitive, so "vec3" parses. An unknown name becomes Float rather
            // than failing.
            if (Enum.TryParse<MtlPropertyType>(el.GetString(), true, out var parsed))
                return parsed;
            return MtlPropertyType.Float;
        }

        // Integer: 0-255
        if (el.ValueKind == JsonValueKind.Number && el.TryGetByte(out var b))
            return (MtlPropertyType)b;

        return MtlPropertyType.Float;
    }

    /// <summary>
    /// Deserializes a Value based on the declared property type.
    /// Hash: JSON integer → uint64. String: JSON string. Float: JSON number.
    /// Int: JSON number → int. Bool: JSON bool/number. Vec: JSON array of floats.
    /// </summary>
    private static object? DeserializeValue(JsonElement el, MtlPropertyType type)
    {
        // JSON null gives a null Value for every type, including String and the vectors.
        if (el.ValueKind == JsonValueKind.Null)
            return null;

        switch (type)
        {
            case MtlPropertyType.Hash:
                if (el.ValueKind == JsonValueKind.Number && el.TryGetUInt64(out var hashVal))
                    return hashVal;
                if (el.ValueKind == JsonValueKind.String)
                {
                    var s = el.GetString() ?? "";
                    // Accept "0xHEX" or decimal formats
                    if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        // The "0x" prefix is stripped before hex parsing, e.g. "0x1F" gives 31.
                        if (ulong.TryParse(s.AsSpan(2), System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture, out var h))
                            return h;
                    }
                    if (ulong.TryParse(s, out var hv))
                        return hv;
                }
                // Hash input that cannot be parsed becomes 0, which GetContentHash treats the same
                // as no hash.
                return 0UL;

            case MtlPropertyType.Float:
                if (el.ValueKind == JsonValueKind.Number && el.TryGetSingle(out var f))
                    return f;
                // Booleans map to 1 or 0 so bool-typed source data can fill a Float property.
                if (el.ValueKind == JsonValueKind.True)
                    return 1.0f;
                if (el.ValueKind == JsonValueKind.False)
                    return 0.0f;
                if (el.ValueKind == JsonValueKind.String &&
                    float.TryParse(el.GetString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var fp))
                    return fp;
                return 0.0f;

            case MtlPropertyType.Int:
                if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var iv))
                    return iv;
                if (el.ValueKind == JsonValueKind.True)
                    return 1;
                if (el.ValueKind == JsonValueKind.False)
                    return 0;
                return 0;

            case MtlPropertyType.Bool:
                if (el.ValueKind == JsonValueKind.True) return true;
                if (el.ValueKind == JsonValueKind.False) return false;
                if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var biv))
                    return biv != 0;
                return false;

            case MtlPropertyType.Vec2:
            case MtlPropertyType.Vec3:
            case MtlPropertyType.Vec4:
                var expectedLen = type switch
                {
                    MtlPropertyType.Vec2 => 2,
                    MtlPropertyType.Vec3 => 3,
                    _ => 4
                };

                // The result always has exactly the type's length. Extra items are ignored,
                // missing ones stay 0, and a non-numeric item still takes its slot, e.g. Vec3
                // [1,"x",3] becomes {1,0,3}.
                if (el.ValueKind == JsonValueKind.Array)
                {
                    var arr = new float[expectedLen];
                    int i = 0;
                    foreach (var item in el.EnumerateArray())
                    {
                        if (i >= expectedLen) break;
                        if (item.ValueKind == JsonValueKind.Number && item.TryGetSingle(out var fv))
                            arr[i] = fv;
                        i++;
                    }
                    return arr;
                }
                // Fallback to zeros if not an array
                return new float[expectedLen];

            case MtlPropertyType.String:
                // Always return string — never null.
                if (el.ValueKind != JsonValueKind.String)
                    return "";
                return el.GetString() ?? "";

            default:
                // Clone is required because the JsonDocument is disposed when Read returns, which
                // would invalidate the element.
                return el.Clone();
        }
    }

    /// <summary>
    /// Writes the Value based on its in-memory C# type.
    /// </summary>
    private static void WriteValue(Utf8JsonWriter writer, object? value, MtlPropertyType type)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        switch (value)
        {
            case float f:
                // JSON has no NaN or Infinity, so these are written as null and read back as a
                // null Value.
                if (float.IsNaN(f) || float.IsInfinity(f)) writer.WriteNullValue();
                else writer.WriteNumberValue(f);
                return;
            case double d:
                if (double.IsNaN(d) || double.IsInfinity(d)) writer.WriteNullValue();
                else writer.WriteNumberValue(d);
                return;
            case int i:
                writer.WriteNumberValue(i);
                return;
            case long l:
                writer.WriteNumberValue(l);
                return;
            case ulong ul:
                writer.WriteNumberValue(ul);
                return;
            // byte is matched before bool, and each arm is exact-type, so order only matters
            // against the string fallback below.
            case byte bv:
                writer.WriteNumberValue(bv);
                return;
            case bool bv:
                writer.WriteBooleanValue(bv);
                return;
            case string s:
                writer.WriteStringValue(s);
                return;
            // Non-finite components become null entries; on read they take no value and leave 0 in
            // their slot.
            case float[] arr:
                writer.WriteStartArray();
                foreach (var v in arr)
                {
                    if (float.IsNaN(v) || float.IsInfinity(v)) writer.WriteNullValue();
                    else writer.WriteNumberValue(v);
                }
                writer.WriteEndArray();
                return;
            case JsonElement el:
                el.WriteTo(writer);
                return;
        }

        // Fallback: write as string
        writer.WriteStringValue(value.ToString() ?? "");
    }
}
