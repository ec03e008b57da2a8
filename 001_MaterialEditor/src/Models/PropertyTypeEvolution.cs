using System.Collections.Generic;

namespace MaterialEditor.Models;

/// <summary>
/// Defines how property types evolved between game versions.
/// This is used to convert material resources between different versions.
/// </summary>
public static class PropertyTypeEvolution
{
    /// <summary>
    /// Defines type conversions for properties whose types changed between versions.
    /// These take precedence over the base V5→V3 conversion.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<GameTarget, MtlPropertyType>> TypeChanges = new()
    {
        // finColHsv: Vec4 for 2K24, Vec3 for 2K25/2K26
        ["finColHsv"] = new Dictionary<GameTarget, MtlPropertyType>
        {
            [GameTarget.WWE_2K24] = MtlPropertyType.Vec4,  // 16 bytes
            [GameTarget.WWE_2K25] = MtlPropertyType.Vec3,  // Changed to Vec3 (12 bytes)
            [GameTarget.WWE_2K26] = MtlPropertyType.Vec3   // Same as 2K25
        },

        // initColHsv: Vec4 for 2K24, Vec3 for 2K25/2K26
        ["initColHsv"] = new Dictionary<GameTarget, MtlPropertyType>
        {
            [GameTarget.WWE_2K24] = MtlPropertyType.Vec4,  // 16 bytes
            [GameTarget.WWE_2K25] = MtlPropertyType.Vec3,  // Changed to Vec3 (12 bytes)
            [GameTarget.WWE_2K26] = MtlPropertyType.Vec3   // Same as 2K25
        }
    };

    /// <summary>
    /// Properties that are removed for a target game version.
    /// When converting TO one of these games, these properties are dropped.
    /// </summary>
    private static readonly Dictionary<GameTarget, HashSet<string>> RemovedProperties = new()
    {
        [GameTarget.WWE_2K24] = new HashSet<string>
        {
            "g_f4CASFlagsPar",
            "g_fCasParam",
            "specularMap",
            "irradianceR",
            "irradianceG",
            "irradianceB"
        },
        [GameTarget.WWE_2K25] = new HashSet<string>
        {
            "g_bGlossLOD",
            "g_fGlossLODEd",
            "g_fGlossLODMin",
            "g_fGlossLODSt"
        }
    };

    /// <summary>
    /// Properties that were added in later game versions.
    /// When converting TO one of these games from an earlier version,
    /// these properties may need default values or should be flagged.
    /// </summary>
    private static readonly Dictionary<GameTarget, Dictionary<string, (MtlPropertyType Type, object Value)>> AddedProperties = new()
    {
        [GameTarget.WWE_2K24] = new Dictionary<string, (MtlPropertyType, object)>
        {
            // Defaults supplied when converting to 2K24. Every value is a boxed float, so callers
            // must unbox it as float, not double.
            ["PbrUvScrollX"] = (MtlPropertyType.Float, 0f),
            ["PbrUvScrollY"] = (MtlPropertyType.Float, 0f),
            ["changeColHsv"] = (MtlPropertyType.Float, 0f),
            ["characterLights"] = (MtlPropertyType.Float, 0f)
        },
        [GameTarget.WWE_2K25] = new Dictionary<string, (MtlPropertyType, object)>
        {
            // 2K25 additions mostly default to a neutral 1 (scale or intensity) or 0 (offset).
            // "glow" is the only vector, and it defaults to four zeros.
            ["PbrUvTilingX"] = (MtlPropertyType.Float, 1f),
            ["PbrUvTilingY"] = (MtlPropertyType.Float, 1f),
            ["normalIntensity"] = (MtlPropertyType.Float, 1f),
            ["roughContrast"] = (MtlPropertyType.Float, 0f),
            ["roughIntens"] = (MtlPropertyType.Float, 1f),
            ["roughOffset"] = (MtlPropertyType.Float, 0f),
            ["anisotropy"] = (MtlPropertyType.Float, 0f),
            ["clothSheenR"] = (MtlPropertyType.Float, 1f),
            ["clothSheenG"] = (MtlPropertyType.Float, 1f),
            ["clothSheenB"] = (MtlPropertyType.Float, 1f),
            ["clothSheenRough"] = (MtlPropertyType.Float, 0.5f),
            ["exposure"] = (MtlPropertyType.Float, 1f),
            ["glow"] = (MtlPropertyType.Vec4, new float[4])
        }
    };

    /// <summary>
    /// Gets the expected type for a property in the target game version.
    /// </summary>
    public static MtlPropertyType? GetExpectedType(string propertyName, GameTarget target)
    {
        // Only names listed in TypeChanges are overridden, and only for targets that have an
        // entry; 2K22/2K23 targets always fall through.
        if (TypeChanges.TryGetValue(propertyName, out var gameTypes) && gameTypes.TryGetValue(target, out var expectedType))
        {
            return expectedType;
        }
        // Null means the caller keeps the type from the base byte conversion.
        return null; // Use default V5→V3 conversion
    }

    /// <summary>
    /// Converts a property value to the expected type for the target game.
    /// </summary>
    public static object ConvertValue(string propertyName, object value, MtlPropertyType sourceType, GameTarget source, GameTarget target)
    {
        // Without a per-version override, the value passes through untouched whatever the source
        // type is.
        var expectedType = GetExpectedType(propertyName, target);
        if (!expectedType.HasValue)
        {
            return value; // No type change, return as-is
        }

        // Handle Vec4 -> Vec3 conversion (drop 4th component)
        if (sourceType == MtlPropertyType.Vec4 && expectedType == MtlPropertyType.Vec3)
        {
            // Arrays shorter than 3 fail this test and fall through to be returned unchanged,
            // still labelled with the old length.
            if (value is float[] vec4 && vec4.Length >= 3)
            {
                return new float[] { vec4[0], vec4[1], vec4[2] };
            }
        }

        // Handle Vec3 -> Vec4 conversion (add 4th component)
        if (sourceType == MtlPropertyType.Vec3 && expectedType == MtlPropertyType.Vec4)
        {
            if (value is float[] vec3 && vec3.Length >= 3)
            {
                // The added fourth component is always 0, e.g. {0.2, 0.5, 1.0} becomes {0.2, 0.5,
                // 1.0, 0}.
                return new float[] { vec3[0], vec3[1], vec3[2], 0f };
            }
        }

        // Any other pairing, such as Vec4 to Vec4 or a non-array value, is returned as the same
        // object.
        return value; // No conversion needed
    }

    /// <summary>
    /// Checks if a property should be removed for the target game.
    /// </summary>
    public static bool IsPropertyRemoved(string propertyName, GameTarget target)
    {
        // Targets without a set (2K22, 2K23, 2K26) never drop a property here.
        if (RemovedProperties.TryGetValue(target, out var removedProps))
        {
            return removedProps.Contains(propertyName);
        }
        return false;
    }

    /// <summary>
    /// Gets properties that should be added for the target game.
    /// </summary>
    public static IEnumerable<(string Name, MtlPropertyType Type, object DefaultValue)> GetPropertiesToAdd(GameTarget target)
    {
        // This is a lazy iterator, so nothing runs until it is enumerated; an unlisted target
        // yields an empty sequence.
        if (AddedProperties.TryGetValue(target, out var addedProps))
        {
            foreach (var kvp in addedProps)
            {
                yield return (kvp.Key, kvp.Value.Type, kvp.Value.Value);
            }
        }
    }
}
