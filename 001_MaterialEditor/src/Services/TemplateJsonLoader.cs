/*
 * Converts a JSON array of shader templates into ParsedTemplate objects and writes them back out.
 * LoadFromFile reads the text and hands it to LoadFromJson, which deserializes it into
 * JsonTemplateEntry records. ParseEntry then builds one ParsedTemplate per record, using
 * UnpackFlags for the flags and ParseProperty to type each property object by the key it holds.
 * ExportToJson runs the other way through PackFlags and ConvertPropertyToJson, so an exported file
 * can be loaded again.
 */
using MaterialEditor.Models;
using System.IO;
using System.Text.Json;

namespace MaterialEditor.Services
{
    /// <summary>
    /// Loads a shader template database from a JSON file.
    /// Structured JSON format:
    /// [
    ///   {
    ///     "Shader": "Material",
    ///     "Type": "Character",
    ///     "Template": "MyEditorTemplate",
    ///     "flag0": 16777472,
    ///     "flag1": 1,
    ///     "flag2": 1,
    ///     "flag3": 0,
    ///     "flag4": 0,
    ///     "Properties": {
    ///       "ProceduralColorBand": { "uint": 1 },
    ///       "BlendComplexity": { "uint": 1 }
    ///     }
    ///   }
    /// ]
    /// </summary>
    public class TemplateJsonLoader
    {
        // ── JSON model ─────────────────────────────────────────────────────

        // JsonElement-based property loader - see Properties field below
        // Keys are property names, values fetched via TryGetProperty:
        //   "float"
        //   "uint"
        //   "string"
        //   "hash"   / "shared_long"
        //   "vector" / "shared_vec"

        public class JsonTemplateEntry
        {
            public string Shader { get; set; } = "";
            public string Type { get; set; } = "";
            public string? Template { get; set; }
            /// <summary>
            /// Property names match the JSON keys, and deserialization ignores case, so "Flag0" in
            /// a file also fills flag0.
            /// </summary>
            public int flag0 { get; set; }
            public int flag1 { get; set; }
            public int flag2 { get; set; }
            public int flag3 { get; set; }
            public int flag4 { get; set; }
            /// <summary>
            /// Values stay raw JsonElement because their shape depends on which key each object
            /// carries; ParseProperty decides the type afterwards.
            /// </summary>
            public Dictionary<string, JsonElement>? Properties { get; set; }
        }

        // ── Parsed template model ──────────────────────────────────────────

        public class ParsedTemplate
        {
            public string Shader { get; set; } = "";
            public string Type { get; set; } = "";
            /// <summary>
            /// Filled from the JSON "Template" key, and written back under that same key by
            /// ExportToJson.
            /// </summary>
            public string? EditorTemplate { get; set; }
            public MtlFlags DefaultFlags { get; set; } = new();
            public List<MtlPropertyValue> DefaultProperties { get; set; } = new();
        }

        // ── Loader ──────────────────────────────────────────────────────────

        public List<ParsedTemplate> LoadFromFile(string filePath)
        {
            // A missing file gives an empty list instead of throwing; errors from reading an
            // existing file still propagate.
            if (!File.Exists(filePath))
                return new List<ParsedTemplate>();

            string json = File.ReadAllText(filePath);
            return LoadFromJson(json);
        }

        public List<ParsedTemplate> LoadFromJson(string json)
        {
            var result = new List<ParsedTemplate>();

            // Only JsonException is caught, so a malformed document yields an empty list, while
            // value errors raised inside ParseProperty, such as GetSingle on a string, reach the
            // caller.
            try
            {
                var entries = JsonSerializer.Deserialize<List<JsonTemplateEntry>>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // The JSON literal null deserializes to a null list.
                if (entries == null)
                    return result;

                foreach (var entry in entries)
                {
                    var template = ParseEntry(entry);
                    result.Add(template);
                }
            }
            catch (JsonException)
            {
                // Malformed JSON - return empty list and let the caller handle it
            }

            return result;
        }

        private ParsedTemplate ParseEntry(JsonTemplateEntry entry)
        {
            var template = new ParsedTemplate
            {
                Shader = entry.Shader,
                Type = entry.Type,
                EditorTemplate = entry.Template,
                DefaultFlags = UnpackFlags(entry)
            };

            // Parse properties from JsonElement dictionary
            if (entry.Properties != null)
            {
                // Properties are added in the order the dictionary enumerates them, and entries
                // that ParseProperty rejects are dropped.
                foreach (var (propName, propValue) in entry.Properties)
                {
                    var prop = ParseProperty(propName, propValue);
                    if (prop != null)
                        template.DefaultProperties.Add(prop);
                }
            }

            return template;
        }

        // Unpack flags from packed integers
        private MtlFlags UnpackFlags(JsonTemplateEntry entry)
        {
            // Only the low 16 bits of flag0 are kept, so 16777472 (0x01000100) unpacks to
            // AlphaBlend 0 and AlphaTest 1, and PackFlags later returns 256 for it.
            return new MtlFlags
            {
                AlphaBlend = (byte)(entry.flag0 & 0xFF),
                AlphaTest = (byte)((entry.flag0 >> 8) & 0xFF),
                StandardLighting = (byte)entry.flag1,
                VertexShaderOpt = (byte)entry.flag2,
                Reserved3 = (byte)entry.flag3,
                Reserved4 = (byte)entry.flag4
            };
        }

        // ── Pack / Serialize ──────────────────────────────────────────────

        public static (int Flag0, int Flag1, int Flag2, int Flag3, int Flag4) PackFlags(MtlFlags flags)
        {
            // Reverses UnpackFlags: AlphaBlend takes bits 0-7 and AlphaTest is shifted into bits
            // 8-15.
            return (
                Flag0: flags.AlphaBlend | (flags.AlphaTest << 8),
                Flag1: flags.StandardLighting,
                Flag2: flags.VertexShaderOpt,
                Flag3: flags.Reserved3,
                Flag4: flags.Reserved4
            );
        }

        private MtlPropertyValue? ParseProperty(string name, JsonElement element)
        {
            // A property whose value is not an object, for example a bare number, is skipped.
            if (element.ValueKind != JsonValueKind.Object)
                return null;

            // The hash is taken from the lower-cased name, so "BlendComplexity" and
            // "blendcomplexity" get the same NameHash.
            var prop = new MtlPropertyValue { Name = name, NameHash = MtlFileService.ComputeCrc32(name.ToLowerInvariant()) };

            // Determine type by checking known keys
            if (element.TryGetProperty("float", out var floatEl))
            {
                // Keys are tested in a fixed order and the first match wins, so an object holding
                // both "float" and "uint" is read as Float.
                prop.Type = MtlPropertyType.Float;
                prop.Value = floatEl.GetSingle();
            }
            else if (element.TryGetProperty("uint", out var uintEl))
            {
                // Values of 2^31 and above keep their bits in the int.
                int val = uintEl.TryGetInt32(out var i32) ? i32 : unchecked((int)uintEl.GetUInt32());
                // Only 0 and 1 become Bool; anything else is Int. For 4294967295, TryGetInt32
                // fails, GetUInt32 succeeds, and the unchecked cast stores -1 as Int.
                prop.Type = (val == 0 || val == 1) ? MtlPropertyType.Bool : MtlPropertyType.Int;
                prop.Value = val;
            }
            else if (element.TryGetProperty("string", out var strEl))
            {
                prop.Type = MtlPropertyType.String;
                prop.Value = strEl.GetString() ?? "";
            }
            else if (element.TryGetProperty("hash", out var hashEl))
            {
                prop.Type = MtlPropertyType.Hash;
                // GetUInt64 accepts only non-negative integers that fit in 64 bits and throws
                // otherwise.
                prop.Value = hashEl.GetUInt64();
            }
            else if (element.TryGetProperty("vector", out var vecEl))
            {
                // A two-component vector is exported under "vector" too, and comes back as Vec2.
                prop.Type = vecEl.ValueKind == JsonValueKind.Array && vecEl.GetArrayLength() == 2 ? MtlPropertyType.Vec2 : MtlPropertyType.Vec4;
                // An array of exactly two items becomes Vec2; any other length, or a non-array,
                // becomes Vec4, which ParseFloatArray pads with zeros.
                prop.Value = ParseFloatArray(vecEl, prop.Type == MtlPropertyType.Vec2 ? 2 : 4);
            }
            else if (element.TryGetProperty("shared_vec", out var sharedVec))
            {
                // Vec3 is exported under "shared_vec" again, so this key survives a round trip.
                prop.Type = MtlPropertyType.Vec3;
                prop.Value = ParseFloatArray(sharedVec, 3);
            }
            else if (element.TryGetProperty("shared_long", out var sharedLong))
            {
                // Loaded as Hash, so ExportToJson writes this value back under "hash" instead of
                // "shared_long".
                prop.Type = MtlPropertyType.Hash;
                prop.Value = sharedLong.GetUInt64();
            }
            else
            {
                // Unknown type - skip
                return null;
            }

            return prop;
        }

        private float[] ParseFloatArray(JsonElement element, int expectedCount)
        {
            // The result length is fixed: with expectedCount 4, the input [1,2] gives [1,2,0,0],
            // and items past the fourth are ignored.
            var result = new float[expectedCount];

            if (element.ValueKind == JsonValueKind.Array)
            {
                int i = 0;
                foreach (var item in element.EnumerateArray())
                {
                    if (i >= expectedCount) break;
                    result[i++] = item.GetSingle();
                }
            }

            return result;
        }

        /// <summary>
        /// Serialize templates back to JSON.
        /// </summary>
        public string ExportToJson(List<ParsedTemplate> templates)
        {
            var entries = new List<object>();

            foreach (var t in templates)
            {
                var (f0, f1, f2, f3, f4) = PackFlags(t.DefaultFlags);

                var props = new Dictionary<string, object>();
                foreach (var p in t.DefaultProperties)
                {
                    // If two properties share a name, the later one replaces the earlier in the
                    // output.
                    props[p.Name] = ConvertPropertyToJson(p);
                }

                // With no naming policy set, the anonymous members serialize under these exact
                // names, which match the keys LoadFromJson reads.
                var entry = new
                {
                    t.Shader,
                    t.Type,
                    Template = t.EditorTemplate,
                    flag0 = f0,
                    flag1 = f1,
                    flag2 = f2,
                    flag3 = f3,
                    flag4 = f4,
                    Properties = props
                };

                entries.Add(entry);
            }

            return JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true });
        }

        private object ConvertPropertyToJson(MtlPropertyValue prop)
        {
            // The @ prefixes produce the plain keys "float", "uint" and "string". Bool and Int
            // both go under "uint", and any other type falls back to its string form.
            return prop.Type switch
            {
                MtlPropertyType.Float => new { @float = prop.Value },
                MtlPropertyType.Bool => new { @uint = prop.Value },
                MtlPropertyType.Int => new { @uint = prop.Value },
                MtlPropertyType.String => new { @string = prop.Value },
                MtlPropertyType.Hash => new { hash = prop.Value },
                MtlPropertyType.Vec3 => new { shared_vec = prop.Value },
                MtlPropertyType.Vec4 => new { vector = prop.Value },
                MtlPropertyType.Vec2 => new { vector = prop.Value },
                _ => new { @string = prop.Value?.ToString() ?? "" }
            };
        }
    }
}
