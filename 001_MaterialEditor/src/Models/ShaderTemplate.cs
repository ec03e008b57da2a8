using System.Collections.Generic;

namespace MaterialEditor.Models;

/// <summary>
/// A shader template defines the default properties for a specific shader and template type combination.
/// </summary>
public class ShaderTemplate
{
    /// <summary>
    /// The shader name (e.g., "WweChrSdfHairFurWWE2K24").
    /// </summary>
    public string ShaderName { get; set; } = string.Empty;
    
    /// <summary>
    /// The template type (e.g., "CHA_Skin", "CHARACTER", "STAFF").
    /// </summary>
    public string TemplateName { get; set; } = string.Empty;
    
    /// <summary>
    /// List of property type definitions with default values.
    /// </summary>
    public List<TemplateProperty> DefaultProperties { get; set; } = new();
}

/// <summary>
/// Defines a single property in a shader template.
/// </summary>
public class TemplateProperty
{
    /// <summary>
    /// Property name (e.g., "PbrUvScrollX", "g_ambTint").
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Property type - determines value serialization (Int, Float, Bool, String, Vec2, Vec3, Vec4, Hash).
    /// </summary>
    public MtlPropertyType Type { get; set; }
    
    /// <summary>
    /// Default value for this property.
    /// </summary>
    public object? DefaultValue { get; set; }
    
    /// <summary>
    /// Human-readable description of what this property does.
    /// </summary>
    public string? Description { get; set; }
}
