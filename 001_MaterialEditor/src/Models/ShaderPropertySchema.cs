using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MaterialEditor.Models;

// ── Schema Models ──

/// <summary>Schema property entry — a learned property definition.</summary>
public class ShaderPropertySchema
{
    /// <summary>Property name, e.g. "g_ambTint".</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>Property type.</summary>
    public MtlPropertyType Type { get; set; }
    /// <summary>Whether this property is common across observed instances. Always written, since it
    /// starts out true and false is the value worth keeping.</summary>
    public bool IsCommon { get; set; } = true;
    /// <summary>True if 100% of observed instances have this non-default property.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsRequired { get; set; }
    /// <summary>The most-common observed non-default value.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? DefaultValue { get; set; }
    /// <summary>Human-readable description of what this property does.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; set; }
    /// <summary>Source file where this property was first observed.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; set; }
    /// <summary>How many observations of this property name across all materials.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int ObservationCount { get; set; } = 1;
}

/// <summary>All known properties for a shader+template type combination.</summary>
public class ShaderTypeSchema
{
    /// <summary>Key → ShaderPropertySchema dictionary.</summary>
    public Dictionary<string, ShaderPropertySchema> Properties { get; set; } = new();

    /// <summary>Shader name, e.g. "Mtfr".</summary>
    public string Shader { get; set; } = string.Empty;
    /// <summary>Template type, e.g. "CHARACTER".</summary>
    public string TemplateType { get; set; } = string.Empty;
    /// <summary>Game format this schema belongs to. Null = legacy (v5/WWE2K25 default). "v1" = WWE2K22/WWE2K23.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GameFormat { get; set; }

    /// <summary>Original game format this schema was converted FROM, if applicable.
    /// Null for native schemas.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ConvertedFrom { get; set; }

    /// <summary>Composite key: {GameFormat}::{Shader}::{TemplateType} or {Shader}::{TemplateType} for legacy v5/2K25.</summary>
    public string Key => GameFormat == null
        ? $"{Shader}::{TemplateType}"
        : $"{GameFormat}::{Shader}::{TemplateType}";

    /// <summary>Legacy composite key without format prefix: {Shader}::{TemplateType}</summary>
    public string LegacyKey => $"{Shader}::{TemplateType}";

    /// <summary>Display name including converted-from info — used for dropdown display.</summary>
    public string DisplayName => ConvertedFrom == null
        ? $"{Shader}::{TemplateType}"
        : $"{Shader}::{TemplateType} (Converted from {GameFormatInfo.GetFormatDisplayName(ConvertedFrom)})";

    /// <summary>Unique flag value patterns (AlphaBlend + AlphaTest + StandardLighting + VertexShaderOpt).</summary>
    public HashSet<string> ObservedFlagPatterns { get; set; } = new();
    /// <summary>Source files where this schema was populated from.</summary>
    public List<string> SourceFiles { get; set; } = new();
    /// <summary>Total number of observations this schema was built from.</summary>
    public int TotalObservations { get; set; }
}
