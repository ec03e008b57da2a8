using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MaterialEditor.Models;

/// <summary>
/// Database of known shader/template combinations.
/// Contains all samplers, sampler properties, and instance properties found in game files.
/// </summary>
public class ShaderDatabase
{
    // Version 7: Adds per-game schema namespacing (keys of the form
    // GameFormat::Shader::TemplateType). Entries without a game format stay in the
    // flat shader::templateType namespace.
    public const int DATABASE_VERSION = 7;
    public const double MAJORITY_THRESHOLD = 0.5;
    public int Version { get; set; } = DATABASE_VERSION;
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    public int TotalFilesScanned { get; set; } = 0;
    public int TotalMaterialsScanned { get; set; } = 0;

    /// <summary>
    /// Raised when a single shader::templateType bucket accumulates an unusually
    /// large number of distinct presets. The arguments are the bucket key and its
    /// current size; subscribe from the UI layer to surface a warning. Fires at
    /// most once per key per threshold.
    /// </summary>
    public static event Action<string, int>? PresetBucketWarning;

    /// <summary>
    /// Bucket size thresholds that trigger a warning. Keep ascending.
    /// </summary>
    public static readonly int[] PRESET_BUCKET_WARN_THRESHOLDS = { 10_000, 100_000, 1_000_000 };

    /// <summary>
    /// Map from "shader::templateType" → known properties
    /// </summary>
    public Dictionary<string, ShaderTypeSchema> Schemas { get; set; } = new();

    /// <summary>
    /// Map from "shader::templateType" (or "GameFormat::shader::templateType")
    /// → known working material configuration.
    /// Profiles supersede fallback templates when available.
    /// </summary>
    public Dictionary<string, ShaderProfile> Profiles { get; set; } = new();

    /// <summary>
    /// Slot name patterns and their shader/template suggestions
    /// </summary>
    public List<SlotShaderMapping> SlotMappings { get; set; } = new();

    /// <summary>
    /// Map from shader::templateType key → a curated structural template (fallback).
    /// </summary>
    public Dictionary<string, ShaderProfile> FallbackTemplates { get; set; } = new();

    /// <summary>
    /// All known presets keyed by composite "shader::templateType::presetName".
    /// </summary>
    public Dictionary<string, ShaderPreset> Presets { get; set; } = new();

    /// <summary>Returns presets that match the given shader+templateType composite key. Optional game-format filter.</summary>
    public List<ShaderPreset> GetPresetsForShader(string shader, string templateType, string[]? compatibleFormats = null)
    {
        var legacyKey = shader + "::" + templateType;
        var q = Presets.Values.Where(p => p.LegacyShaderTypeKey == legacyKey);
        if (compatibleFormats != null && compatibleFormats.Length > 0)
            q = q.Where(p => p.GameFormat != null && compatibleFormats.Contains(p.GameFormat));
        return q.OrderBy(p => p.Name).ToList();
    }

    /// <summary>
    /// Add a preset to the database.
    ///
    /// Deduplication is scoped to the shader::templateType bucket the preset will
    /// live in — the content hash only needs to be compared against presets that
    /// could plausibly collide. The index is maintained incrementally: once built,
    /// adding a preset just extends the set.
    /// </summary>
    public bool AddPreset(ShaderPreset preset)
    {
        var shaderKey = preset.ShaderTypeKey;

        // The per-bucket hash set is built lazily on the first add for a key, so a bucket that is
        // never added to costs nothing; after that it is only extended here, which is why bulk
        // edits to Presets need RebuildHashCache.
        if (!_presetHashes.TryGetValue(shaderKey, out var bucketHashes))
        {
            bucketHashes = new HashSet<string>();
            _presetHashes[shaderKey] = bucketHashes;
            // Seed from any existing presets already in this bucket.
            foreach (var p in Presets.Values)
            {
                // Seeding compares ShaderTypeKey, the same key the set is filed under, so presets
                // loaded from disk count as duplicates of new ones with identical content.
                if (p.ShaderTypeKey == shaderKey)
                    bucketHashes.Add(p.GetContentHash());
            }
        }

        var hash = preset.GetContentHash();
        // Two presets with different names but the same content hash are treated as one; the
        // second is rejected and the dictionary is left untouched.
        if (bucketHashes.Contains(hash))
            return false; // Content identical to an existing preset in the same bucket

        bucketHashes.Add(hash);
        // Presets is keyed by Key, not by hash, so a preset whose Key already exists but whose
        // content differs replaces the old entry, and the old entry's hash leaves the set with it.
        if (Presets.TryGetValue(preset.Key, out var replaced))
            bucketHashes.Remove(replaced.GetContentHash());
        Presets[preset.Key] = preset;

        // Pathological-bucket monitor. Warn once per (key, threshold) so the UI
        // doesn't spam on every subsequent add.
        int bucketSize = bucketHashes.Count;
        foreach (var threshold in PRESET_BUCKET_WARN_THRESHOLDS)
        {
            // HashSet.Add returns false for a key already recorded, so each key@threshold string
            // fires once per process; with thresholds ascending, a bucket of 150000 seen for the
            // first time reports the 10000 crossing now and the 100000 crossing on the next add.
            if (bucketSize >= threshold && _bucketWarningsFired.Add($"{shaderKey}@{threshold}"))
            {
                PresetBucketWarning?.Invoke(shaderKey, bucketSize);
                break; // Only fire one threshold per call.
            }
        }
        return true;
    }

    /// <summary>
    /// Force the per-bucket hash cache to rebuild from the current contents of
    /// <see cref="Presets"/>. Call this after a bulk mutation of the presets
    /// dictionary so stale hashes don't cause AddPreset to reject legitimately
    /// new variants.
    /// </summary>
    public void RebuildHashCache()
    {
        // Clearing drops every bucket, including keys whose presets were all removed; warning
        // records are kept, so thresholds already reported do not fire again.
        _presetHashes.Clear();
        foreach (var preset in Presets.Values)
        {
            var shaderKey = preset.ShaderTypeKey;
            if (!_presetHashes.TryGetValue(shaderKey, out var set))
            {
                set = new HashSet<string>();
                _presetHashes[shaderKey] = set;
            }
            set.Add(preset.GetContentHash());
        }
    }

    /// <summary>Look up a specific preset by shader + templateType + preset name.</summary>
    public ShaderPreset? GetPreset(string shader, string templateType, string presetName)
    {
        var key = $"{shader}::{templateType}::{presetName}";
        return Presets.TryGetValue(key, out var p) ? p : null;
    }

    /// <summary>
    /// Get or create a schema for a shader/template combination under the given game
    /// format. Passing null uses the flat legacy key space.
    /// </summary>
    public ShaderTypeSchema GetOrCreateSchema(string shader, string templateType, string? gameFormat = null)
    {
        // A non-null game format gives a three-part key such as "V5::shader::Normal"; null keeps
        // the two-part flat key, so the same shader can hold separate schemas per format and one
        // legacy schema.
        var key = gameFormat != null
            ? $"{gameFormat}::{shader}::{templateType}"
            : shader + "::" + templateType;
        if (!Schemas.TryGetValue(key, out var schema))
        {
            schema = new ShaderTypeSchema
            {
                Shader = shader,
                TemplateType = templateType,
                GameFormat = gameFormat
            };
            Schemas[key] = schema;
        }
        return schema;
    }

    /// <summary>
    /// Get the curated profile for a shader/template combination, honoring the calling
    /// game's namespace. Lookup order: compatible-namespace matches first, then the
    /// legacy flat key, then fallback templates where appropriate for the format.
    /// </summary>
    public ShaderProfile? GetProfile(string shader, string templateType, string? gameFormat = null)
    {
        // Prefer profiles under any compatible game format key.
        if (gameFormat != null)
        {
            // Compatible format keys are tried in the order returned, and the first namespaced hit
            // wins; the flat key is reached only when none of them match.
            foreach (var key in GameFormatInfo.GetCompatibleFormatKeys(gameFormat))
            {
                var nsKey = $"{key}::{shader}::{templateType}";
                if (Profiles.TryGetValue(nsKey, out var nsProfile))
                    return nsProfile;
            }
        }

        // Legacy flat-namespace profile, only consulted when no namespaced profile matched.
        var flatKey = shader + "::" + templateType;
        if (Profiles.TryGetValue(flatKey, out var flatProfile))
            return flatProfile;
        // Fallback templates only apply to formats that use the legacy
        // hierarchical sampler layout.
        if (FallbackTemplatesAreAppropriateFor(gameFormat) && FallbackTemplates.TryGetValue(flatKey, out var fallback))
            return fallback;
        return null;
    }

    /// <summary>
    /// True if the flat-namespace FallbackTemplates should be consulted for this
    /// game format. False for V6_V4-family formats.
    /// null gameFormat preserves the "always fall back" behavior for callers
    /// that don't supply the format.
    /// </summary>
    private static bool FallbackTemplatesAreAppropriateFor(string? gameFormat)
    {
        // Format names not listed here, including null, fall through to true, so only the three
        // V6_V4 names exclude fallback templates.
        return gameFormat switch
        {
            "V5" or "V6_V1" or "V6_V3" => true,
            "V6_V4" or "V6_V4_INLINE" or "V6_V4_JMTL" => false,
            // Unknown — preserve legacy behavior so callers that don't supply
            // game format still get curated defaults.
            _ => true
        };
    }

    /// <summary>Look up a learned schema, honoring the requested game namespace.</summary>
    public ShaderTypeSchema? GetSchema(string shader, string templateType, string? gameFormat = null)
    {
        if (gameFormat != null)
        {
            foreach (var key in GameFormatInfo.GetCompatibleFormatKeys(gameFormat))
            {
                var nsKey = $"{key}::{shader}::{templateType}";
                if (Schemas.TryGetValue(nsKey, out var nsSchema))
                    return nsSchema;
            }
        }
        var flatKey = shader + "::" + templateType;
        if (Schemas.TryGetValue(flatKey, out var s)) return s;
        // Scanned schemas are stored under format-prefixed keys; asked for no format, any format's serves.
        return gameFormat == null ? Schemas.Values.FirstOrDefault(x => x.Shader == shader && x.TemplateType == templateType) : null;
    }

    /// <summary>
    /// Suggest shader/template for a slot name based on learned mappings
    /// </summary>
    public (string Shader, string TemplateType)? SuggestShaderForSlot(string slotName)
    {
        // Matching is case-insensitive: both the slot name and each pattern are lowered with the
        // invariant culture.
        var lower = slotName.ToLowerInvariant();
        
        // Mappings with more observations are checked first, so when several patterns match, the
        // most often observed one decides.
        foreach (var mapping in SlotMappings.OrderByDescending(m => m.ObservationCount))
        {
            bool matches = mapping.MatchType switch
            {
                "suffix" => lower.EndsWith(mapping.Pattern.ToLowerInvariant()),
                "prefix" => lower.StartsWith(mapping.Pattern.ToLowerInvariant()),
                "contains" => lower.Contains(mapping.Pattern.ToLowerInvariant()),
                _ => false
            };
            
            if (matches)
                return (mapping.Shader, mapping.TemplateType);
        }
        
        // Fallback heuristics
        if (lower.EndsWith("_alpha") || lower.Contains("alpha"))
            return ("yCh_trans", "Normal");
        if (lower.Contains("hair"))
            return ("yCh_hair", "Normal");
        if (lower.Contains("skin") || lower.Contains("face") || lower.Contains("body"))
            return ("yCh_skin", "Normal");
        if (lower.Contains("eye"))
            return ("yCh_eye", "Normal");
        // There is always a suggestion; a slot name matching nothing gets the gear shader, so the
        // nullable return is never null here.
        return ("yCh_gear", "Normal");
    }

    /// <summary>
    /// The hash cache is not serialized; after loading it is empty and rebuilt per bucket on the
    /// next AddPreset.
    /// </summary>
    [JsonIgnore]
    private Dictionary<string, HashSet<string>> _presetHashes = new();  // shaderKey → set of preset content hashes

    [JsonIgnore]
    public List<string> ScannedFiles { get; set; } = new();

    /// <summary>
    /// (shader::templateType)@(threshold) pings already fired, so each crossing warns
    /// exactly once per running process.
    /// </summary>
    private readonly HashSet<string> _bucketWarningsFired = new();
}

public class ShaderParamEntry
{
    public string Name { get; set; } = string.Empty;
    public MtlPropertyType Type { get; set; }
}

/// <summary>
/// Metadata about a compiled shader template.
/// This provides schema information for shader/template combinations.
/// </summary>
public class CompiledShaderInfo
{
    public string Shader { get; set; } = string.Empty;
    public string TemplateType { get; set; } = string.Empty;
    public Dictionary<string, ShaderParamEntry> Params { get; set; } = new();

    /// <summary>
    /// Get a unique key for lookup: "shader::templateType"
    /// </summary>
    public string Key => Shader + "::" + TemplateType;
}

/// <summary>
/// Helper for slot naming heuristics
/// </summary>
public static class SlotNaming
{
    // Suffix patterns
    public static readonly Dictionary<string, (string Shader, string TemplateType)> SuffixMappings = new()
    {
        ["_ALPHA"] = ("yCh_trans", "Normal"),
        ["_alpha"] = ("yCh_trans", "Normal"),
        ["_hair"] = ("yCh_hair", "Normal"),
        ["_skin"] = ("yCh_skin", "Normal"),
        ["_face"] = ("yCh_skin", "Normal"),
        ["_eye"] = ("yCh_eye", "Normal"),
    };

    // Contains patterns
    public static readonly Dictionary<string, (string Shader, string TemplateType)> ContainsMappings = new()
    {
        ["hair"] = ("yCh_hair", "Normal"),
        ["skin"] = ("yCh_skin", "Normal"),
        ["face"] = ("yCh_skin", "Normal"),
        ["eye"] = ("yCh_eye", "Normal"),
        ["teeth"] = ("yCh_skin", "Normal"),
    };

    /// <summary>
    /// Get suggested shader/template for a slot name
    /// </summary>
    public static (string Shader, string TemplateType) GetShaderForSlot(string slotName)
    {
        var lower = slotName.ToLowerInvariant();

        // Suffixes are checked before contains-patterns, so "x_hair" matches by suffix and "teeth"
        // is reached only if no suffix matches; the upper- and lower-case "_alpha" entries both
        // lower to the same suffix.
        foreach (var (suffix, tuple) in SuffixMappings)
        {
            if (lower.EndsWith(suffix.ToLowerInvariant()))
                return tuple;
        }

        foreach (var (contains, tuple) in ContainsMappings)
        {
            if (lower.Contains(contains.ToLowerInvariant()))
                return tuple;
        }

        // Default
        return ("yCh_gear", "Normal");
    }
}
