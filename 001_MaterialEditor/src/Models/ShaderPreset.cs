using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MaterialEditor.Models;

/// <summary>
/// A shader preset is a JSON document with specific property/flag values including a display name
/// that can be applied to any material of the specified shader/template type.
/// </summary>
public class ShaderPreset
{
    /// <summary>Game format this preset belongs to. Null = legacy (v5/WWE2K25 default). "v1" = WWE2K22/WWE2K23.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GameFormat { get; set; }

    /// <summary>Source file this data was loaded from.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceFile { get; set; }

    /// <summary>Composite preset key: {GameFormat}::{Shader}::{TemplateType}::{Name}</summary>
    public string Key => GameFormat == null
        ? $"{Shader}::{TemplateType}::{Name}"
        : $"{GameFormat}::{Shader}::{TemplateType}::{Name}";
    /// <summary>Shader/preset name, e.g., "CHA_Eye".</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>Shader type, e.g., "Umddsfr".</summary>
    public string Shader { get; set; } = string.Empty;
    /// <summary>Template type, e.g., "SKIN".</summary>
    public string TemplateType { get; set; } = string.Empty;
    /// <summary>Material name that was selected as template when this preset was created.</summary>
    public string MaterialName { get; set; } = string.Empty;
    /// <summary>Property defaults. If empty, only shader identity is enforced.</summary>
    public Dictionary<string, PropertyDefault> Properties { get; set; } = new();
    /// <summary>Standard lighting flag.</summary>
    public byte StandardLighting { get; set; } = 1;

    // ── V3 Flag Fields ──
    // Alpha blend mode (AlphaBlendOpaque/Add/Mul/Sub).
    public byte AlphaBlend { get; set; } = 0;
    // Alpha test mode (AlphaTestOff/On/Shadow).
    public byte AlphaTest { get; set; } = 0;
    // Vertex shader optimization flag.
    public byte VertexShaderOpt { get; set; } = 0;

    // ── Composite keys for cross-format lookups ──

    /// <summary>Composite key for shader+template:
    /// {GameFormat}::{Shader}::{TemplateType} or {Shader}::{TemplateType} for legacy v5/2K25</summary>
    public string ShaderTypeKey => GameFormat == null
        ? $"{Shader}::{TemplateType}"
        : $"{GameFormat}::{Shader}::{TemplateType}";

    /// <summary>Legacy composite key without format prefix: {Shader}::{TemplateType}</summary>
    public string LegacyShaderTypeKey => $"{Shader}::{TemplateType}";

    /// <summary>
    /// Produces a hash over the preset's name, flags and properties,
    /// excluding MaterialName and GameFormat.
    /// </summary>
    public string GetContentHash()
    {
        // The text built here is only an intermediate; only its hash is returned.
        var sb = new System.Text.StringBuilder();

        // Name
        sb.Append("N:");
        sb.Append(Name ?? "");
        sb.Append('|');

        // Flags
        sb.Append($"F:{AlphaBlend},{AlphaTest},{StandardLighting},{VertexShaderOpt}|");

        // Properties — sorted by key for deterministic order
        foreach (var (key, prop) in Properties.OrderBy(p => p.Key))
        {
            sb.Append(key);
            sb.Append(':');
            // The type is included as its number, so the same value under a different type hashes
            // differently.
            sb.Append((int)prop.Type);
            sb.Append('=');

            var val = prop.Value;
            if (prop.Type == MtlPropertyType.Hash)
            {
                // Hash properties: 0 or maxValue = Z, everything else = B
                var flag = val is ulong u && u != 0UL && u != ulong.MaxValue;
                // Any non-zero, non-max hash collapses to "B", so presets differing only in hash
                // values produce the same content hash.
                sb.Append(flag ? "B" : "Z");
            }
            else if (val is float[] arr)
            {
                // Vec properties: round components to 2 decimal places
                sb.Append(string.Join(",", arr.Select(f => Math.Round(f, 2))));
            }
            else if (val is float f)
            {
                sb.Append(Math.Round(f, 2));
            }
            else if (val != null)
            {
                // Other values use ToString, so a bool writes "True" or "False" and a string
                // appears verbatim.
                sb.Append(val.ToString());
            }

            sb.Append('|');
        }

        // string.GetHashCode is randomized per process in .NET, so this value is only comparable
        // within one run and must not be persisted.
        return sb.ToString().GetHashCode().ToString("X8");
    }
}
