namespace MaterialEditor.Services;

/// <summary>
/// Shader and template remaps for materials converted to 2K26, whose .jmtl files name the shader by a
/// type byte: the shaders and templates are those of JmtlFileService's type table
/// (ShaderName / TemplateName, read back through ResolveShaderType).
/// </summary>
public static class ConversionService
{
    /// <summary>
    /// Slots that name a body part with a template of its own in the 2K26 table (type 0x13
    /// Caruncle, type 0x14 Eyelash) take that shader and template; null for any other slot.
    /// </summary>
    public static (string shader, string type)? Get2K26SlotRemap(string slotName)
    {
        foreach (byte t in JmtlFileService.Known2K26Types)
        {
            var template = JmtlFileService.TemplateName(t);
            if (template is "Caruncle" or "Eyelash" && slotName.Contains(template, StringComparison.OrdinalIgnoreCase))
                return (JmtlFileService.ShaderName(t), template);
        }
        return null;
    }

    /// <summary>
    /// A shader the 2K26 table knows under another spelling takes the table's spelling; a template
    /// that the table never pairs with the shader takes the shader's own template; a shader the
    /// table does not know at all is written as type 0x15, so it becomes that type's shader. Null
    /// when the pair already stands in the table.
    /// </summary>
    public static (string shader, string type)? Get2K26ShaderRemap(string shader, string type)
    {
        var types = JmtlFileService.Known2K26Types
            .Where(t => string.Equals(JmtlFileService.ShaderName(t), shader, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (types.Count == 0)
        {
            if (shader.StartsWith("yCh_type0x") || shader is "yCh_trans" or "yPBR" or "yCh_romanCandle") return null;
            return (JmtlFileService.ShaderName(0x15), JmtlFileService.TemplateName(0x15));
        }
        var canonical = JmtlFileService.ShaderName(types[0]);
        bool templateKnown = types.Any(t => JmtlFileService.TemplateName(t) == type);
        if (canonical == shader && templateKnown) return null;
        return (canonical, templateKnown ? type : JmtlFileService.TemplateName(types[0]));
    }
}
