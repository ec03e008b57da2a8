namespace MaterialEditor.Models;

/// <summary>
/// Cross-game shader name and template type mapping.
/// Handles renaming shaders and template types when moving properties
/// between games (e.g., V5 "yCS_gear" -> V6 "yCh_gear", "Normal_WDF_Source" -> "Normal").
/// </summary>
public static class ShaderMapping
{
    /// <summary>
    /// Shader prefix mappings from V5 to V6.
    /// e.g., yCS_gear_footwearmesh_normal -> yCh_gear_footwearmesh_normal
    /// </summary>
    private static readonly Dictionary<string, string> ShaderPrefixMap = new()
    {
        { "yCS_gear", "yCh_gear" },
        { "yCS_hair", "yCh_hair" },
        { "yCS_skin", "yCh_skin" },
        { "yCS_head", "yCh_head" },
        { "yCS_eye", "yCh_eye" },
        { "yCS_eyeOv", "yCh_eyeOv" },
        { "yCS_Teeth", "yCh_Teeth" },
        { "yCS_trans", "yCh_trans" },
        { "yCS_caruncle", "yCh_caruncle" },
    };

    /// <summary>
    /// Specific shader+type pairs that must be remapped together.
    /// </summary>
    private static readonly Dictionary<(string Shader, string Type), (string Shader, string Type)> ShaderSplits = new()
    {
        // Head shader with Caruncle type -> caruncle shader
        { ("yCS_head", "Caruncle"), ("yCh_caruncle", "Normal") },
        { ("yCh_head", "Caruncle"), ("yCh_caruncle", "Normal") },
    };

    /// <summary>
    /// Template type name mappings from V5 to V6.
    /// </summary>
    private static readonly Dictionary<string, string> TypeNameMap = new()
    {
        { "Normal_WDF_Source", "Normal" },
        { "NewHair_ColorChanging_WDF", "NewHair_ColorChanging" },
        { "Final_ColorChanging_WDF", "NewHair_ColorChanging" },
        { "Final", "NewHair_ColorChanging" },
    };

    /// <summary>
    /// Check if a template type is natively supported by the given format.
    /// </summary>
    public static bool IsNativeTemplate(string templateType, string gameFormat)
    {
        // These keys must match the GameFormatInfo FORMAT_KEY constants, since they are written
        // here as literals.
        switch (gameFormat)
        {
            case "V6_V4":
            case "V6_V4_INLINE":
            case "V6_V4_JMTL":
            case "V6_V3":
            case "V6_V1":
                return NativeV6Templates.Contains(templateType);
            case "V5":
                return NativeV5Templates.Contains(templateType);
            default:
                // Unknown keys return true so nothing is flagged as non-native.
                return true; // unknown game = don't flag
        }
    }

    /// <summary>
    /// Check if a template type is a converted type that needs remapping.
    /// </summary>
    public static bool IsConvertedTemplate(string templateType, string gameFormat)
    {
        // V5 templates are never flagged as converted
        if (gameFormat == "V5")
            return false;
        // Known V5 types that need renaming to V6 equivalents
        if ((gameFormat == "V6_V4" || gameFormat == "V6_V4_INLINE" || gameFormat == "V6_V4_JMTL" || gameFormat == "V6_V3" || gameFormat == "V6_V1")
            && TypeNameMap.ContainsKey(templateType))
            return true;
        // WDF types are converted
        if ((gameFormat == "V6_V4" || gameFormat == "V6_V4_INLINE" || gameFormat == "V6_V4_JMTL" || gameFormat == "V6_V3" || gameFormat == "V6_V1")
            && templateType.Contains("WDF"))
            return true;
        // Any V5 key or unknown key lands here and is never reported as converted.
        return false;
    }

    public static string MapShaderName(string shader, GameTarget source, GameTarget target)
    {
        // The same game means no mapping at all, including no 2K26 remap.
        if (source == target) return shader;

        // Moves within one generation, such as 2K24 to 2K26, fall through both branches with the
        // name unchanged.
        bool isV5Source = source is GameTarget.WWE_2K21 or GameTarget.WWE_2K22_Beta or GameTarget.WWE_2K22 or GameTarget.WWE_2K23;
        bool isV5Target = target is GameTarget.WWE_2K21 or GameTarget.WWE_2K22_Beta or GameTarget.WWE_2K22 or GameTarget.WWE_2K23;
        bool isV6Source = source is GameTarget.WWE_2K24 or GameTarget.WWE_2K25 or GameTarget.WWE_2K26;
        bool isV6Target = target is GameTarget.WWE_2K24 or GameTarget.WWE_2K25 or GameTarget.WWE_2K26;

        // V5 -> V6: rename yCS_* to yCh_*
        if (isV5Source && isV6Target)
        {
            // Dictionary order is used here, so "yCS_eye" is tried before "yCS_eyeOv"; the swap
            // still gives "yCh_eyeOv…" because only the shared prefix is replaced.
            foreach (var (v5Prefix, v6Prefix) in ShaderPrefixMap)
            {
                // StartsWith is culture-sensitive and case-sensitive, so "ycs_gear" is left alone.
                if (shader.StartsWith(v5Prefix))
                    return v6Prefix + shader.Substring(v5Prefix.Length);
            }
        }
        // V6 -> V5: rename yCh_* to yCS_*
        else if (isV6Source && isV5Target)
        {
            foreach (var (v5Prefix, v6Prefix) in ShaderPrefixMap)
            {
                if (shader.StartsWith(v6Prefix))
                    return v5Prefix + shader.Substring(v6Prefix.Length);
            }
        }

        return shader;
    }

    public static (string shader, string type) MapShaderAndType(
        string shader, string type,
        GameTarget source, GameTarget target,
        string? slotName = null)
    {
        // Same source and target return the input, skipping even the split table.
        if (source == target) return (shader, type);
        // The split and type tables name V6 shaders and templates, so they apply only to a V6 target.
        bool isV6Target = target is GameTarget.WWE_2K24 or GameTarget.WWE_2K25 or GameTarget.WWE_2K26;

        // Check for splits first (e.g., V5 head_Caruncle -> V6 caruncle shader)
        if (isV6Target && ShaderSplits.TryGetValue((shader, type), out var split))
            return split;

        // Splits return before this line, so a split pair never gets the prefix or 2K26 remaps.
        var mappedShader = MapShaderName(shader, source, target);
        var mappedType = type;
        // A V5 target keeps its own template names, such as "Final".
        if (isV6Target && TypeNameMap.TryGetValue(type, out string? v6Type))
        {
            mappedType = v6Type;
        }

        // 2K26: apply slot and shader+type remap on top of prefix rename
        if (target == GameTarget.WWE_2K26 && source != GameTarget.WWE_2K26)
        {
            // A null slot is passed as "" so the remap lookup still runs.
            var slotRemap = MaterialEditor.Services.ConversionService.Get2K26SlotRemap(slotName ?? "");
            if (slotRemap.HasValue)
            {
                mappedShader = slotRemap.Value.shader;
                mappedType = slotRemap.Value.type;
            }
            // The shader remap runs after the slot remap, so it sees and can override what the
            // slot remap chose.
            var remap2K26 = MaterialEditor.Services.ConversionService.Get2K26ShaderRemap(mappedShader, mappedType);
            if (remap2K26.HasValue)
            {
                mappedShader = remap2K26.Value.shader;
                mappedType = remap2K26.Value.type;
            }
        }

        return (mappedShader, mappedType);
    }

    public static (string shader, string type) ReverseMapShaderAndType(
        string shader, string type,
        GameTarget source, GameTarget target)
    {
        // Swaps source and target, but the type map is one-way, so a round trip may not restore
        // the original type.
        return MapShaderAndType(shader, type, target, source);
    }

    private static readonly HashSet<string> NativeV6Templates = new HashSet<string>
    {
        "Normal", "Character", "ExAllMat", "ExAllMatTeeth", "StandardGlow",
        "NewHair_ColorChanging", "NewHair_ColorChanging_Short", "NewHair_ColorChanging_Afro",
        "Caruncle", "Mouthbag", "Eyelash", "Default", "Translucent",
        "t_BRDF", "t_BRDF_Emissive"
    };

    private static readonly HashSet<string> NativeV5Templates = new HashSet<string>
    {
        "Normal", "Character", "ExAllMat", "ExAllMatTeeth", "StandardGlow",
        "Final", "Final_ColorChanging_WDF", "NewHair_ColorChanging_WDF",
        "Caruncle", "Eyelash", "Translucent",
        "t_BRDF", "t_BRDF_Emissive"
    };
}
