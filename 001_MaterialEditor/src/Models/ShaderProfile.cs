using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace MaterialEditor.Models;

/// <summary>
/// A shader profile: a document mapping a shader type to a set of typical default properties.
/// </summary>
public class ShaderProfile
{
    /// <summary>Game format this profile belongs to. Null = legacy (v5/WWE2K25 default). "v1" = WWE2K22/WWE2K23.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GameFormat { get; set; }

    /// <summary>Composite key used for dictionary lookup: {GameFormat}::{Shader}::{TemplateType}</summary>
    public string Key => GameFormat == null
        ? $"{Shader}::{TemplateType}"
        : $"{GameFormat}::{Shader}::{TemplateType}";

    /// <summary>Legacy composite key without format prefix: {Shader}::{TemplateType}</summary>
    public string LegacyKey => $"{Shader}::{TemplateType}";
    /// <summary>
    /// Shader and TemplateType feed Key and LegacyKey, so changing either after the profile is
    /// stored in a dictionary leaves it under a stale key. With GameFormat null, Key equals
    /// LegacyKey.
    /// </summary>
    public string Shader { get; set; } = string.Empty; // e.g. "Mtfr"
    public string TemplateType { get; set; } = string.Empty; // e.g. "CHARACTER"
    /// <summary>
    /// ProfileName is not part of any key, so two profiles with the same shader and template
    /// collide regardless of name.
    /// </summary>
    public string ProfileName { get; set; } = string.Empty;

    /// <summary>
    /// Complete property defaults — keyed by property name.
    /// Each default carries its own computation method and sample count.
    /// </summary>
    public Dictionary<string, PropertyDefault> Defaults { get; set; } = new();

    /// <summary>Observed AlphaBlend flag for this shader type.</summary>
    public byte DefaultAlphaBlend { get; set; } = 0;
    /// <summary>Observed AlphaTest flag for this shader type.</summary>
    public byte DefaultAlphaTest { get; set; } = 0;
    /// <summary>Observed VertexShaderOpt flag.</summary>
    public byte DefaultVertexShaderOpt { get; set; } = 0;
    /// <summary>Standard lighting flag. Defaults to 1.</summary>
    public byte DefaultStandardLighting { get; set; } = 1;

    /// <summary>Number of observations the flag defaults were computed from. 0 = template default.</summary>
    public int SampleCount { get; set; }

    /// <summary>Source files that contributed computed defaults to this profile. For provenance.</summary>
    public List<string> SourceFiles { get; set; } = new();
}

/// <summary>
/// A slot-shader mapping documents which shader type applies to which model based on the suffix of its first geometry slot name.
/// </summary>
public class SlotShaderMapping
{
    /// <summary>The suffix pattern to match against slot names, e.g. "Slt", "Eye_Arm_Low".</summary>
    public string Pattern { get; set; } = string.Empty;
    /// <summary>Match type: "suffix" for exact end-match, "regex" for regex match.</summary>
    public string MatchType { get; set; } = "suffix";
    /// <summary>Shader name to assign when this pattern is detected.</summary>
    public string Shader { get; set; } = string.Empty;
    /// <summary>Template type to assign when this pattern is detected.</summary>
    public string TemplateType { get; set; } = string.Empty;
    /// <summary>Number of materials in the sample with this slot → shader mapping.</summary>
    public int ObservationCount { get; set; }
}
