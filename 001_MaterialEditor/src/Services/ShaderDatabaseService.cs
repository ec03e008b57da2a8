using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using MaterialEditor.Models;

namespace MaterialEditor.Services;

/// <summary>
/// Service for managing the shader database - learning and recommending shader configurations
/// </summary>
public class ShaderDatabaseService
{
    /// <summary>
    /// This lock object is never used in the shown methods. The lookup caches and the database are
    /// not synchronized against concurrent scans.
    /// </summary>
    private readonly object _databaseLock = new();
    private readonly MtlFileService _mtlService;

    private ShaderDatabase _database = null!;
    private string _databasePath = "shader_database.json";
    private string _compressedPath = "shader_database.json.gz";

    /// <summary>Progress and error messages from loading, scanning and compiling.</summary>
    public event Action<string>? ScanProgress;

    // Per-game filtered lookup caches. GetShaders()/GetTemplateTypes() trigger a full
    // LINQ query plus OrderBy over the database (thousands of rows) — the new-material
    // dialog calls them on every game-target dropdown change AND every shader change, so
    // on a warm database this turns into visible lag. Post-scan databases are effectively
    // immutable, so cache per (GameTarget, Shader) and invalidate on scan/load.
    private readonly Dictionary<GameTarget, IReadOnlyList<string>> _shadersCache = new();
    /// <summary>
    /// Tuple keys use default string equality, so the shader name is matched case-sensitively here.
    /// </summary>
    private readonly Dictionary<(string Shader, GameTarget Game), IReadOnlyList<string>> _templatesCache = new();
    private readonly Dictionary<string, IReadOnlyList<string>> _templatesCacheNoTarget = new();
    private IReadOnlyList<string>? _shadersCacheNoTarget;

    /// <summary>Drop all cached per-game lookup results. Call after any LoadDatabase/ScanFile
    /// that mutates the underlying schemas.</summary>
    public void InvalidateLookupCaches()
    {
        _shadersCache.Clear();
        _templatesCache.Clear();
        _shadersCacheNoTarget = null;
        _templatesCacheNoTarget.Clear();
    }

    public ShaderDatabase Database => _database;

    public ShaderDatabaseService(MtlFileService mtlService)
    {
        _mtlService = mtlService;
        _database = new ShaderDatabase();

        // Initialize with built-in fallback templates based on common shader types
        InitializeFallbackTemplates();
        InitializeBuiltInSlotMappings();
    }

    #region Database I/O

    /// <summary>
    /// Load database from file
    /// </summary>
    public bool LoadDatabase(string? path = null)
    {
        // Try compressed version first
        var compressedPath = path != null ? path + ".gz" : _compressedPath;
        if (File.Exists(compressedPath))
        {
            try
            {
                using var fs = File.OpenRead(compressedPath);
                using var gz = new GZipStream(fs, CompressionMode.Decompress);
                using var reader = new StreamReader(gz);
                var json = reader.ReadToEnd();

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    Converters = { new JsonStringEnumConverter() },
                    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
                };

                var loaded = JsonSerializer.Deserialize<ShaderDatabase>(json, options);
                if (loaded != null)
                {
                    // Database version management - reject outdated databases
                    if (loaded.Version < ShaderDatabase.DATABASE_VERSION)
                    {
                        ScanProgress?.Invoke($"Database version {loaded.Version} is outdated (current: {ShaderDatabase.DATABASE_VERSION}), starting fresh");
                        return false;
                    }
                    // The loaded database fully replaces the constructor's, including its fallback
                    // templates and built-in slot mapping. Only what was saved comes back.
                    _database = loaded;
                    // The hash cache is rebuilt after the swap, then the per-game lookup caches
                    // are dropped, because both were built from the previous database.
                    _database.RebuildHashCache();
                    InvalidateLookupCaches();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A corrupt or unreadable .gz file is reported, then the method moves on to the
                // uncompressed file.
                ScanProgress?.Invoke($"Error loading compressed database: {ex.Message}");
            }
        }

        // Fall back to uncompressed version
        var jsonPath = path ?? _databasePath;
        if (!File.Exists(jsonPath))
            return false;

        try
        {
            var jsonText = File.ReadAllText(jsonPath);

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter() },
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
            };

            var loaded = JsonSerializer.Deserialize<ShaderDatabase>(jsonText, options);
            if (loaded != null)
            {
                // Database version management - reject outdated databases
                if (loaded.Version < ShaderDatabase.DATABASE_VERSION)
                {
                    ScanProgress?.Invoke($"Database version {loaded.Version} is outdated (current: {ShaderDatabase.DATABASE_VERSION}), starting fresh");
                    return false;
                }
                _database = loaded;
                _database.RebuildHashCache();
                InvalidateLookupCaches();
                return true;
            }
        }
        catch (Exception ex)
        {
            ScanProgress?.Invoke($"Error loading database: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Save database to file (with optional compression)
    /// </summary>
    public void SaveDatabase(string? path = null, bool compress = true)
    {
        _database.LastUpdated = DateTime.UtcNow;

        var options = new JsonSerializerOptions
        {
            // Indented JSON balloons memory (the full serialized string plus a stream)
            // for multi-thousand-entry databases, which OOMs on finished scans — only
            // humans reading the uncompressed debug dump want it.
            WriteIndented = !compress,
            Converters = { new JsonStringEnumConverter() },
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        var json = JsonSerializer.Serialize(_database, options);

        if (compress)
        {
            var compressedPath = path != null ? path + ".gz" : _compressedPath;
            // The using order disposes the writer, then the gzip stream, then the file, so the
            // gzip trailer is flushed before the file closes.
            using var fs = File.Create(compressedPath);
            using var gz = new GZipStream(fs, CompressionLevel.Optimal);
            using var writer = new StreamWriter(gz);
            writer.Write(json);
        }
        else
        {
            var jsonPath = path ?? _databasePath;
            File.WriteAllText(jsonPath, json);
        }
    }

    #endregion

    #region Learning from Files

    /// <summary>
    /// Scan a single MTL or game file and learn from its contents
    /// </summary>
    public void ScanFile(string filePath)
    {
        try
        {
            ScanProgress?.Invoke($"Scanning: {Path.GetFileName(filePath)}");

            var mtlFile = _mtlService.ReadFile(filePath);

            // JMTL override: merge JMTL property sets into companion .mtls entries
            if (mtlFile.JmtlSourceDir != null)
            {
                try
                {
                    var jmtlService = new JmtlFileService();
                    mtlFile = jmtlService.MergeJmtlIntoMtls(mtlFile, mtlFile.JmtlSourceDir);
                }
                catch (Exception ex)
                {
                    ScanProgress?.Invoke($"  JMTL merge failed for {Path.GetFileName(filePath)}: {ex.Message}");
                }
            }

            var sourceFile = Path.GetFileName(filePath);

            // Determine game format from file extension
            var gameFormat = GameFormatInfo.GetDatabaseFormatKey(mtlFile);

            // Learn from each material in the file. Include materials that have
            // properties even when Shader is empty — inline JMTL shaders yield
            // empty top-level shader name but still carry valid property sets.
            foreach (var material in mtlFile.Materials)
            {
                if (string.IsNullOrEmpty(material.Shader) && material.Properties.Count == 0)
                    continue;

                // Update schema with this observation
                UpdateSchema(material, sourceFile, gameFormat);

                // Update profile with actual property values
                UpdateProfile(material, sourceFile, gameFormat);

                // Learn slot-to-shader mapping from filenames
                LearnSlotMapping(material.Name, material.Shader, material.TemplateType);

                // Keep the exact material as a preset
                LearnPresetFromMaterial(material, filePath, gameFormat);
            }

            // ScanFile never calls InvalidateLookupCaches, so callers must invalidate after
            // scanning for new shaders or templates to show up.
            _database.TotalFilesScanned++;
            // Counts every material in the file, including those skipped above for having neither
            // shader nor properties.
            _database.TotalMaterialsScanned += mtlFile.Materials.Count;

            var gameDisplay = GameFormatInfo.GetFormatDisplayName(gameFormat);
            ScanProgress?.Invoke($"Scanned {mtlFile.Materials.Count} materials from {sourceFile} ({gameDisplay})");
        }
        catch (Exception ex)
        {
            ScanProgress?.Invoke($"Error scanning {filePath}: {ex.Message}");
        }
    }

    public void LearnPresetFromMaterial(MtlMaterial material, string filePath, string gameFormat, string? presetName = null)
    {
        // Unlike schema and profile learning, which also accept shaderless materials that have
        // properties, presets need both a shader and at least one property.
        if (string.IsNullOrEmpty(material.Shader)) return;
        if (material.Properties.Count == 0) return;

        // Derive a human-readable name: character_ClassName or just character folder name
        presetName ??= DerivePresetName(filePath, material.Name);

        var preset = new ShaderPreset
        {
            Name = presetName,
            Shader = material.Shader,
            TemplateType = material.TemplateType,
            GameFormat = gameFormat,
            MaterialName = material.Name,
            SourceFile = Path.GetFileName(filePath),
            AlphaBlend = material.Flags.AlphaBlend,
            AlphaTest = material.Flags.AlphaTest,
            StandardLighting = material.Flags.StandardLighting,
            VertexShaderOpt = material.Flags.VertexShaderOpt
        };

        // Store exact values verbatim (scanned_verbatim bypasses incremental averaging)
        foreach (var propValue in material.Properties)
        {
            preset.Properties[propValue.Name] = new PropertyDefault
            {
                Name = propValue.Name,
                Type = propValue.Type,
                Value = CloneValue(propValue.Value, propValue.Type),
                ComputationMethod = "scanned_verbatim",
                SampleCount = 1,
            };
        }

        _database.AddPreset(preset);
    }

    /// <summary>
    /// Derive a readable preset name from a file path and material name.
    /// e.g. "001 :: Some Name body" from a path containing "Characters/001_Some_Name/"
    /// </summary>
    private static string DerivePresetName(string filePath, string materialName)
    {
        try
        {
            // Extract character folder name if present (e.g. "001_Some_Name")
            var parts = filePath.Replace('\\', '/').Split('/');
            string charFolder = string.Empty;
            // Stops before the last segment, which is the file name, so a file literally named
            // "Characters" is never used as a folder.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i].Equals("Characters", StringComparison.OrdinalIgnoreCase) && i + 1 < parts.Length)
                {
                    charFolder = parts[i + 1];
                    break;
                }
            }
            // When there is no Characters folder, the immediate parent directory is used. A bare
            // file name with no directory leaves charFolder empty, and the result is just the
            // material name after Trim.
            if (string.IsNullOrEmpty(charFolder) && parts.Length >= 2)
                charFolder = parts[^2]; // parent directory name

            // Separate a leading numeric ID prefix (e.g. "001_Some_Name" -> "001 :: Some Name")
            var underscoreIdx = charFolder.IndexOf('_');
            // The prefix must be all digits before the first underscore. For example
            // "001_Some_Name" with material "body" gives "001 :: Some Name body". "abc_x" does not
            // qualify and becomes "abc x body".
            if (underscoreIdx > 0 && int.TryParse(charFolder[..underscoreIdx], out _))
            {
                var id = charFolder[..underscoreIdx];
                var nameWords = charFolder[(underscoreIdx + 1)..].Replace('_', ' ');
                return $"{id} :: {nameWords} {materialName}".Trim();
            }

            return $"{charFolder.Replace('_', ' ')} {materialName}".Trim();
        }
        catch { }

        return materialName;
    }

    /// <summary>
    /// Return properties that deserve a JMTL baseline slot: observed on >50% of
    /// materials for this (shader, template). Sparse per-material properties
    /// are excluded.
    ///
    /// Values are the running average of all observed sample values.
    /// </summary>
    public static IEnumerable<(string Name, MtlPropertyType Type, object? Value)> GetBaselineDefaults(ShaderProfile profile)
    {
        int total = Math.Max(1, profile.SampleCount);
        foreach (var (name, pd) in profile.Defaults)
        {
            // Only properties seen on more than half of the profile's samples qualify. Exactly
            // half is excluded: 2 of 4 gives 0.5 and is skipped, 3 of 4 qualifies. Math.Max keeps
            // the division defined for a profile with zero samples.
            if ((double)pd.SampleCount / total <= ShaderDatabase.MAJORITY_THRESHOLD) continue;

            object? value = pd.Type switch
            {
                MtlPropertyType.Hash   => 0UL,
                _ => CloneValueStatic(pd.Value, pd.Type)
            };
            yield return (name, pd.Type, value);
        }
    }

    // Copy vector values so callers don't share arrays with the profile.
    // Static so the static GetBaselineDefaults() can use it.
    private static object? CloneValueStatic(object? value, MtlPropertyType type) => type switch
    {
        MtlPropertyType.Vec2 when value is float[] v => v.ToArray(),
        MtlPropertyType.Vec3 when value is float[] v => v.ToArray(),
        MtlPropertyType.Vec4 when value is float[] v => v.ToArray(),
        _ => value
    };

    /// <summary>
    /// Get baseline default properties for a shader/template combination.
    /// Tiered lookup:
    ///   1. ShaderProfile (used when a profile has samples for this key)
    ///   2. ShaderTypeSchema — the common properties observed for this shader/template
    ///   3. Hardcoded minimum JMTL baseline (last resort, for shaders with no schema either)
    /// </summary>
    public IEnumerable<(string Name, MtlPropertyType Type, object? Value)> GetBaselineDefaults(
        string shader, string templateType, string gameFormat)
    {
        var profile = _database.GetProfile(shader, templateType, gameFormat);
        // An empty profile, or one where no property passes the over-half test, falls through to
        // the schema tier instead of returning an empty list.
        if (profile != null && profile.SampleCount > 0)
        {
            var list = GetBaselineDefaults(profile).ToList();
            if (list.Count > 0) return list;
        }

        var schema = _database.GetSchema(shader, templateType, gameFormat);
        if (schema != null)
        {
            // V6/V4 JMTL template fallbacks are synthetic seeds; keep the helper from
            // turning those into fake shader knowledge via the schema tier.
            bool isV6V4Family = gameFormat == "V6_V4" || gameFormat == "V6_V4_JMTL" || gameFormat == "V6_V4_INLINE";

            var list = schema.Properties
                .Where(kv => kv.Value.IsCommon)
                .Where(kv => !isV6V4Family || kv.Value.Source != "fallback_template")
                .Select(kv => (kv.Key,
                               kv.Value.Type,
                               kv.Value.Type == MtlPropertyType.Hash ? (object?)0UL : GetDefaultForTypeStatic(kv.Value.Type)))
                .ToList();
            if (list.Count > 0) return list;
        }

        // Returns an empty sequence when the shader and template pair is not in the hardcoded
        // table.
        return GetMinimumJmtlBaseline(shader, templateType);
    }

    /// <summary>
    /// Static helper for default values by type
    /// </summary>
    private static object? GetDefaultForTypeStatic(MtlPropertyType type) => type switch
    {
        MtlPropertyType.Float => 0.0f,
        MtlPropertyType.Bool  => (byte)0,
        MtlPropertyType.Int   => 0,
        MtlPropertyType.Hash  => 0UL,
        MtlPropertyType.Vec2  => new float[] { 0f, 0f },
        MtlPropertyType.Vec3  => new float[] { 0f, 0f, 0f },
        MtlPropertyType.Vec4  => new float[] { 0f, 0f, 0f, 0f },
        MtlPropertyType.String => "",
        _ => null
    };

    /// <summary>
    /// The minimum set of properties for a JMTL entry of a given shader/template.
    ///
    /// Key: "shader::template". Values: (name, type, default).
    /// </summary>
    private static readonly Dictionary<string, List<(string Name, MtlPropertyType Type, object? Default)>> MinimumJmtlBaselines = new()
    {
        ["yCh_skin::Normal"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash, 0UL),
            new("nrMap@ref",       MtlPropertyType.Hash, 0UL),
        },
        ["yCh_head::Normal"] = new()
        {
            new("nrMap@ref",       MtlPropertyType.Hash, 0UL),
            new("detailzoneMap@ref", MtlPropertyType.Hash, 0UL),
        },
        ["yCh_eye::Normal"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash,  0UL),
            new("nrMap@ref",       MtlPropertyType.Hash,  0UL),
            new("caustic",         MtlPropertyType.Float, 1.0f),
            new("eyeLidShadowDarkness", MtlPropertyType.Float, 0.9f),
            new("eyeLidShadowFallOff",  MtlPropertyType.Float, 50.0f),
        },
        ["yCh_eye::Eyelash"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash, 0UL),
        },
        ["yCh_caruncle::Caruncle"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash, 0UL),
        },
        ["yCh_Teeth::Normal"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash, 0UL),
            new("nrMap@ref",       MtlPropertyType.Hash, 0UL),
        },
        ["yCh_hair::NewHair_ColorChanging"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash, 0UL),
            new("nrMap@ref",       MtlPropertyType.Hash, 0UL),
        },
        ["yCh_hair::NewHair_ColorChanging_Short"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash, 0UL),
            new("nrMap@ref",       MtlPropertyType.Hash, 0UL),
        },
        ["yCh_hair::NewHair_ColorChanging_Afro"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash, 0UL),
            new("nrMap@ref",       MtlPropertyType.Hash, 0UL),
        },
        ["yCh_gear::Normal"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash, 0UL),
            new("nrMap@ref",       MtlPropertyType.Hash, 0UL),
            new("g_mPixMsk@ref",   MtlPropertyType.Hash, 0UL),
        },
        ["yCh_gear::ExAllMat"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash, 0UL),
            new("nrMap@ref",       MtlPropertyType.Hash, 0UL),
            new("g_mPixMsk@ref",   MtlPropertyType.Hash, 0UL),
        },
        ["yCh_trans::Normal"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash, 0UL),
            new("nrMap@ref",       MtlPropertyType.Hash, 0UL),
        },
        ["yPBR::t_BRDF"] = new()
        {
            new("colorMap@ref",    MtlPropertyType.Hash, 0UL),
            new("normalMap@ref",   MtlPropertyType.Hash, 0UL),
            new("specularMap@ref", MtlPropertyType.Hash, 0UL),
        },
    };

    public static IEnumerable<(string Name, MtlPropertyType Type, object? Value)> GetMinimumJmtlBaseline(
        string shader, string templateType)
    {
        var key = shader + "::" + templateType;
        // The key is matched case-sensitively. Callers receive the shared static list, cast to the
        // interface, not a copy.
        return MinimumJmtlBaselines.TryGetValue(key, out var list) ? (IEnumerable<(string, MtlPropertyType, object?)>)list : [];
    }

    /// <summary>
    /// Compile all shader params from an extracted filespac directory.
    /// Walks all .mtl and .mtls files and extracts unique shader+template combinations
    /// with their full parameter lists (name + type).
    /// Output: { "ShaderName::TemplateType": { "paramName": "typeString", ... }, ... }
    /// Suitable for embedding as EmbeddedShaderParams.json.
    /// </summary>
    public Dictionary<string, CompiledShaderInfo> CompileShaderParams(string directoryPath, bool recursive = true)
    {
        var result = new Dictionary<string, CompiledShaderInfo>(StringComparer.OrdinalIgnoreCase);
        var resultLock = new object();
        var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // A case-insensitive file system returns the same files for both case variants of each
        // pattern. Distinct removes those duplicates, as it does in ScanDirectory.
        var files = Directory.GetFiles(directoryPath, "*.mtl", searchOption)
             .Concat(Directory.GetFiles(directoryPath, "*.MTL", searchOption))
             .Concat(Directory.GetFiles(directoryPath, "*.mtls", searchOption))
             .Concat(Directory.GetFiles(directoryPath, "*.MTLS", searchOption))
             .Distinct()
             .ToList();

        int processed = 0;
        ScanProgress?.Invoke($"Compiling shader params from {files.Count} files...");

        System.Threading.Tasks.Parallel.ForEach(files, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, filePath =>
        {
            try
            {
                var mtlFile = _mtlService.ReadFile(filePath);
                // Files are parsed in parallel outside the lock. Merging into the shared
                // dictionary and the progress counter are serialized here.
                lock (resultLock)
                {
                    foreach (var material in mtlFile.Materials)
                    {
                        var key = material.Shader + "::" + material.TemplateType;
                        if (!result.TryGetValue(key, out var info))
                        {
                            info = new CompiledShaderInfo { Shader = material.Shader, TemplateType = material.TemplateType };
                            result[key] = info;
                        }
                        foreach (var prop in material.Properties)
                        {
                            // Only the first type seen for a parameter name is kept. Which file
                            // comes first varies from run to run under Parallel.ForEach.
                            if (!info.Params.ContainsKey(prop.Name))
                                info.Params[prop.Name] = new ShaderParamEntry { Name = prop.Name, Type = prop.Type };
                        }
                    }

                    processed++;
                    if (processed % 100 == 0)
                        ScanProgress?.Invoke($"Compiled {processed}/{files.Count} files ({result.Count} unique shaders)...");
                }
            }
            catch (Exception ex)
            {
                // A file that fails to read or parse is skipped with a message. The handler is
                // raised from worker threads, so subscribers must marshal to the UI themselves.
                ScanProgress?.Invoke($"Skipped {Path.GetFileName(filePath)}: {ex.Message}");
            }
        });

        ScanProgress?.Invoke($"Done — {result.Count} unique shader+template combos, {result.Values.Sum(s => s.Params.Count)} total unique params");
        return result;
    }

    /// <summary>
    /// Compile shader params and return as JSON string ready to embed as EmbeddedShaderParams.json.
    /// </summary>
    public string CompileShaderParamsToJson(string directoryPath, bool recursive = true, bool indent = true)
    {
        var shaders = CompileShaderParams(directoryPath, recursive);

        var output = shaders.Values
            .OrderBy(s => s.Shader)
            .ThenBy(s => s.TemplateType)
            .ToDictionary(
                s => s.Key,
                s => s.Params.Values
                    .OrderBy(p => p.Name)
                    .ToDictionary(p => p.Name, p => p.Type.ToString()));

        var options = new JsonSerializerOptions { WriteIndented = indent };
        return JsonSerializer.Serialize(output, options);
    }

    /// <summary>
    /// Compile all shader params from a directory and save to EmbeddedShaderParams.json.
    /// </summary>
    public void CompileShaderParamsToFile(string directoryPath, string outputPath, bool recursive = true)
    {
        var json = CompileShaderParamsToJson(directoryPath, recursive);
        File.WriteAllText(outputPath, json);
        ScanProgress?.Invoke($"Saved compiled shader params to {outputPath}");
    }

    /// <summary>
    /// Scan a directory for MTL files and learn from all of them
    /// </summary>
    public void ScanDirectory(string directoryPath, bool recursive = true)
    {
        var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        var files = Directory.GetFiles(directoryPath, "*.mtl", searchOption)
            .Concat(Directory.GetFiles(directoryPath, "*.MTL", searchOption))
            .Concat(Directory.GetFiles(directoryPath, "*.mtls", searchOption))
            .Concat(Directory.GetFiles(directoryPath, "*.MTLS", searchOption))
            .Distinct();

        foreach (var file in files)
        {
            ScanFile(file);
        }
    }

    #endregion

    #region Querying

    /// <summary>
    /// Create a new material with recommended settings based on slot name
    /// </summary>
    /// <param name="gameFormat">
    /// Optional <see cref="GameFormatInfo"/> database-format key used for the
    /// profile and schema lookup.
    /// </param>
    public MtlMaterial CreateMaterial(
        string name,
        string? shader = null,
        string? templateType = null,
        string? gameFormat = null)
    {
        // Try to learn from the slot name if shader not specified
        if (string.IsNullOrEmpty(shader))
        {
            var suggestion = _database.SuggestShaderForSlot(name);
            if (suggestion != null)
            {
                shader = suggestion.Value.Shader;
                templateType = suggestion.Value.TemplateType;
            }
            else
            {
                shader = "yCh_gear";
                templateType = "Normal";
            }
        }

        // A caller that gives a shader but no template gets "Normal". When no shader is given, the
        // slot suggestion or the yCh_gear fallback sets both values.
        templateType ??= "Normal";

        var material = new MtlMaterial
        {
            Name = name,
            Shader = shader,
            TemplateType = templateType,
            Flags = new MtlFlags()
        };

        // Prefer learned values from the profile for this shader/template/format
        var profile = _database.GetProfile(shader, templateType, gameFormat);
        if (profile != null)
        {
            material.Flags.AlphaBlend = profile.DefaultAlphaBlend;
            material.Flags.AlphaTest = profile.DefaultAlphaTest;
            material.Flags.StandardLighting = profile.DefaultStandardLighting;
            material.Flags.VertexShaderOpt = profile.DefaultVertexShaderOpt;

            // Uses the same over-half rule as GetBaselineDefaults, so a new material and a JMTL
            // baseline built from the same profile get the same property set.
            int total = Math.Max(1, profile.SampleCount);
            foreach (var (propName, pd) in profile.Defaults)
            {
                // Only properties seen on more than half of the samples
                if ((double)pd.SampleCount / total <= ShaderDatabase.MAJORITY_THRESHOLD)
                    continue;

                // Learned hashes are reset to 0 so a new material never points at another file's
                // texture. Vectors are cloned so that editing the material cannot change the
                // profile's averages.
                var value = pd.Type == MtlPropertyType.Hash ? (object?)0UL : CloneValue(pd.Value, pd.Type);
                material.Properties.Add(new MtlPropertyValue { Name = propName, Type = pd.Type, Value = value });
            }
        }
        else
        {
            // No profile: seed the schema's common properties with type defaults
            var schema = _database.GetSchema(shader, templateType, gameFormat);
            if (schema != null)
            {
                // This is the same V6/V4 exclusion as the schema tier of GetBaselineDefaults. The
                // two places must be kept in step.
                bool isV6V4Family = gameFormat == "V6_V4" || gameFormat == "V6_V4_JMTL" || gameFormat == "V6_V4_INLINE";

                foreach (var (propName, propSchema) in schema.Properties)
                {
                    if (!propSchema.IsCommon)
                        continue;
                    if (isV6V4Family && propSchema.Source == "fallback_template")
                        continue;

                    material.Properties.Add(new MtlPropertyValue
                    {
                        Name = propName,
                        Type = propSchema.Type,
                        Value = GetDefaultForType(propSchema.Type)
                    });
                }
            }
        }

        return material;
    }

    public MtlMaterial CreateMaterialFromPreset(string name, string presetKey)
    {
        if (!_database.Presets.TryGetValue(presetKey, out var preset))
            return null!;

        var material = new MtlMaterial
        {
            Name = name,
            Shader = preset.Shader,
            TemplateType = preset.TemplateType,
            Flags = new MtlFlags
            {
                AlphaBlend = preset.AlphaBlend,
                AlphaTest = preset.AlphaTest,
                StandardLighting = preset.StandardLighting,
                VertexShaderOpt = preset.VertexShaderOpt
            }
        };

        foreach (var (propName, pd) in preset.Properties)
        {
            // Preset hashes are dropped for the same reason as in CreateMaterial. Other values are
            // cloned so the stored preset stays unchanged.
            var value = pd.Type == MtlPropertyType.Hash ? (object?)0UL : CloneValue(pd.Value, pd.Type);
            material.Properties.Add(new MtlPropertyValue { Name = propName, Type = pd.Type, Value = value });
        }

        return material;
    }

    /// <summary>
    /// Suggest shader and template for a slot name based on learned patterns
    /// </summary>
    public (string Shader, string TemplateType) SuggestShaderForSlot(string slotName)
    {
        var suggestion = _database.SuggestShaderForSlot(slotName);
        if (suggestion != null)
            return suggestion.Value;

        return SlotNaming.GetShaderForSlot(slotName);
    }

    /// <summary>
    /// Get all known shaders, filtered by game target compatibility.
    /// If gameTarget is null, returns all known shaders (V6 + V4).
    /// </summary>
    public IEnumerable<string> GetShaders(GameTarget? gameTarget = null)
    {
        // Hot path (new-material dialog): cached per game target after the first call.
        if (gameTarget == null)
        {
            if (_shadersCacheNoTarget != null) return _shadersCacheNoTarget;
        }
        else if (_shadersCache.TryGetValue(gameTarget.Value, out var cached))
        {
            return cached;
        }

        // Get compatible format keys for the filter
        var compatibleFormats = gameTarget != null
            ? GameFormatInfo.GetCompatibleFormatKeys(gameTarget.Value)
            : null;

        var shaders = _database.Schemas.Values
            .Where(s => compatibleFormats == null || (s.GameFormat != null && compatibleFormats.Contains(s.GameFormat)))
            .Select(s => s.Shader)
            .Distinct()
            .ToList();

        // Include well-known shaders from all relevant format seeds
        if (gameTarget == null || gameTarget == GameTarget.WWE_2K26 || gameTarget == GameTarget.WWE_2K25 || gameTarget == GameTarget.WWE_2K24)
        {
            // V6 shader names
            string[] v6Shaders = ["yCh_gear", "yCh_trans", "yCh_hair", "yCh_skin", "yCh_eye", "yPBR",
                "yIllumination", "yModelMovie", "yTranslucent", "yEnvironment"];
            foreach (var s in v6Shaders)
                if (!shaders.Contains(s)) shaders.Add(s);
        }
        if (gameTarget == null || gameTarget < GameTarget.WWE_2K24)
        {
            // V4 shader names
            string[] v4Shaders = ["yCS_gear", "yCS_trans", "yCS_hair", "yCS_skin", "yCS_eye", "yPBR",
                "yIllumination", "yModelMovie", "yTranslucent", "yEnvironment"];
            foreach (var s in v4Shaders)
                if (!shaders.Contains(s)) shaders.Add(s);
        }

        var result = shaders.OrderBy(s => s).ToList();
        // The cached list is returned directly and shared by all callers, so it must not be cast
        // back and changed.
        if (gameTarget != null)
            _shadersCache[gameTarget.Value] = result;
        else
            _shadersCacheNoTarget = result;
        return result;
    }

    /// <summary>
    /// Get all known templates for a shader, filtered by game target compatibility
    /// </summary>
    public IEnumerable<string> GetTemplateTypes(string shader, GameTarget? gameTarget = null)
    {
        // Hot path (new-material dialog): cached per (Shader, Game) after the first call.
        if (gameTarget == null)
        {
            if (_templatesCacheNoTarget.TryGetValue(shader, out var cached)) return cached;
        }
        else if (_templatesCache.TryGetValue((shader, gameTarget.Value), out var cached))
        {
            return cached;
        }

        var compatibleFormats = gameTarget != null
            ? GameFormatInfo.GetCompatibleFormatKeys(gameTarget.Value)
            : null;

        var templates = _database.Schemas.Values
            .Where(s => s.Shader == shader)
            .Where(s => compatibleFormats == null || (s.GameFormat != null && compatibleFormats.Contains(s.GameFormat)))
            .Select(s => s.TemplateType)
            .Distinct()
            .ToList();

        // Include common templates from both families
        foreach (var t in new[] { "Normal", "Character" })
            if (!templates.Contains(t)) templates.Add(t);

        var result = templates.OrderBy(t => t).ToList();
        if (gameTarget != null)
            _templatesCache[(shader, gameTarget.Value)] = result;
        else
            _templatesCacheNoTarget[shader] = result;
        return result;
    }

    /// <summary>
    /// Get property palette for a shader/template - most commonly used properties first
    /// </summary>
    public IEnumerable<ShaderPropertySchema> GetPropertyPalette(string shader, string templateType)
    {
        // A null format means the lookup is not tied to any game format. What GetSchema returns in
        // that case depends on its implementation.
        var schema = _database.GetSchema(shader, templateType, null);
        if (schema == null)
            return [];

        return schema.Properties.Values
            .OrderByDescending(p => p.IsCommon)
            .ThenBy(p => p.Name);
    }

    #endregion

    #region Private Helpers

    private void UpdateSchema(MtlMaterial material, string sourceFile, string gameFormat)
    {
        var schema = _database.GetOrCreateSchema(material.Shader, material.TemplateType, gameFormat);
        schema.TotalObservations++;
        // The most recent scan overwrites the format. A schema created by the fallback templates
        // with a null format takes on the format of the first scanned file that matches its key.
        schema.GameFormat = gameFormat;

        if (!schema.SourceFiles.Contains(sourceFile))
            schema.SourceFiles.Add(sourceFile);

        // Track flag pattern
        var pattern = $"{material.Flags.AlphaBlend},{material.Flags.AlphaTest},{material.Flags.StandardLighting},{material.Flags.VertexShaderOpt}";
        // How ObservedFlagPatterns handles repeats depends on its collection type in the model.
        // The pattern string is the four flags joined by commas in this fixed order.
        schema.ObservedFlagPatterns.Add(pattern);

        // Update/add property schemas
        foreach (var prop in material.Properties)
        {
            if (!schema.Properties.TryGetValue(prop.Name, out var propSchema))
            {
                propSchema = new ShaderPropertySchema
                {
                    Name = prop.Name,
                    Type = prop.Type,
                    Source = sourceFile,
                    ObservationCount = 0
                };
                schema.Properties[prop.Name] = propSchema;
            }

            propSchema.ObservationCount++;
        }

        // Update commonality (if seen in >50% of files), also for properties this material lacks
        foreach (var propSchema in schema.Properties.Values)
        {
            var frequency = (float)propSchema.ObservationCount / schema.TotalObservations;
            propSchema.IsCommon = frequency > ShaderDatabase.MAJORITY_THRESHOLD;
            propSchema.IsRequired = frequency > 0.95f;
        }
    }

    /// <summary>
    /// Update the learned defaults profile for a shader/template with property values from a material
    /// </summary>
    private void UpdateProfile(MtlMaterial material, string sourceFile, string gameFormat)
    {
        var key = $"{gameFormat}::{material.Shader}::{material.TemplateType}";
        if (!_database.Profiles.TryGetValue(key, out var profile))
        {
            profile = new ShaderProfile
            {
                Shader = material.Shader,
                TemplateType = material.TemplateType,
                ProfileName = material.Shader + "/" + material.TemplateType,
                GameFormat = gameFormat,
            };
            _database.Profiles[key] = profile;
        }

        profile.SampleCount++;
        if (!profile.SourceFiles.Contains(sourceFile))
            profile.SourceFiles.Add(sourceFile);

        foreach (var prop in material.Properties)
        {
            if (!profile.Defaults.TryGetValue(prop.Name, out var existing))
            {
                // First observation: seed with raw value
                existing = new PropertyDefault
                {
                    Name = prop.Name,
                    Type = prop.Type,
                    Value = prop.Value,
                    ComputationMethod = "first_observation",
                    SampleCount = 0
                };
                profile.Defaults[prop.Name] = existing;
            }

            // The count is raised before the averaging below, which reads it as the new sample
            // count. A first observation is seeded with SampleCount 0, so after this line it is 1.
            existing.SampleCount++;

            // Running average for numeric types — incremental mean with count
            if (prop.Type == MtlPropertyType.Float &&
                prop.Value is float curF &&
                existing.Value is float runningF)
            {
                var newCount = existing.SampleCount;
                // Incremental mean: the old average counts SampleCount-1 samples, so it is scaled
                // back up before the new value is added. With an average of 0.5 over 3 samples and
                // a new value of 0.9, the result is (0.5*3 + 0.9) / 4 = 0.6. The first observation
                // also passes through here with newCount 1 and keeps its own value.
                existing.Value = (runningF * (newCount - 1) + curF) / newCount;
                existing.ComputationMethod = "average";
            }
            else if (prop.Type == MtlPropertyType.String &&
                existing.Value is string curS &&
                string.IsNullOrEmpty(curS) &&
                prop.Value is string newS && !string.IsNullOrEmpty(newS))
            {
                // Prefer non-empty string over empty on mode-style updates
                existing.Value = newS;
                existing.ComputationMethod = "mode";
            }
            else if ((prop.Type == MtlPropertyType.Vec2 || prop.Type == MtlPropertyType.Vec3 || prop.Type == MtlPropertyType.Vec4) &&
                prop.Value is float[] curA &&
                existing.Value is float[] runningA &&
                curA.Length == runningA.Length)
            {
                var newCount = existing.SampleCount;
                for (int i = 0; i < runningA.Length; i++)
                    runningA[i] = (runningA[i] * (newCount - 1) + curA[i]) / newCount;
                existing.ComputationMethod = "average";
            }
        }

        // Flags take the first observation as the default (they're bit flags, not
        // amenable to meaningful arithmetic). Subsequent updates are ignored.
        if (profile.SampleCount == 1)
        {
            profile.DefaultAlphaBlend = material.Flags.AlphaBlend;
            profile.DefaultAlphaTest = material.Flags.AlphaTest;
            profile.DefaultStandardLighting = material.Flags.StandardLighting;
            profile.DefaultVertexShaderOpt = material.Flags.VertexShaderOpt;
        }
    }

    /// <summary>
    /// Learn slot name to shader/template mapping
    /// </summary>
    private void LearnSlotMapping(string slotName, string shader, string templateType)
    {
        // Extract meaningful pattern from slot name
        string? pattern = null;
        string matchType = "suffix";

        var lowerSlot = slotName.ToLowerInvariant();
        // Checks run in this order and the first match wins: a slot ending in "_alpha" that also
        // contains "hair" is learned as "_ALPHA". Slots matching none of these are not learned.
        if (lowerSlot.EndsWith("_alpha"))
        {
            pattern = "_ALPHA";
            matchType = "suffix";
        }
        else if (lowerSlot.Contains("hair"))
        {
            pattern = "hair";
            matchType = "contains";
        }
        else if (lowerSlot.Contains("skin"))
        {
            pattern = "skin";
            matchType = "contains";
        }
        else if (lowerSlot.Contains("eye"))
        {
            pattern = "eye";
            matchType = "contains";
        }

        // A shaderless material has nothing to suggest.
        if (pattern == null || string.IsNullOrEmpty(shader))
            return;

        // Check if we already have this mapping
        var existing = _database.SlotMappings
            .FirstOrDefault(m => m.Pattern.Equals(pattern, StringComparison.OrdinalIgnoreCase) && m.MatchType == matchType);

        // A disagreeing observation neither weakens nor replaces an existing mapping. The first
        // shader seen for a pattern, or the built-in seed, stays for good.
        if (existing != null)
        {
            // Reinforce the mapping when this observation agrees with it
            if (existing.Shader == shader && existing.TemplateType == templateType)
            {
                existing.ObservationCount++;
            }
        }
        else
        {
            _database.SlotMappings.Add(new SlotShaderMapping
            {
                Pattern = pattern,
                MatchType = matchType,
                Shader = shader,
                TemplateType = templateType,
                ObservationCount = 1
            });
        }
    }

    private object? CloneValue(object? value, MtlPropertyType type)
    {
        // A null value is replaced with the type's zero value rather than stored as null.
        if (value == null)
            return GetDefaultForType(type);

        return type switch
        {
            MtlPropertyType.Vec2 when value is float[] v => new float[] { v[0], v[1] },
            MtlPropertyType.Vec3 when value is float[] v => new float[] { v[0], v[1], v[2] },
            MtlPropertyType.Vec4 when value is float[] v => new float[] { v[0], v[1], v[2], v[3] },
            _ => value
        };
    }

    private object? GetDefaultForType(MtlPropertyType type) => type switch
    {
        MtlPropertyType.Bool => 0,
        MtlPropertyType.Int => 0,
        MtlPropertyType.Float => 0.0f,
        MtlPropertyType.Vec2 => new float[] { 0f, 0f },
        MtlPropertyType.Vec3 => new float[] { 0f, 0f, 0f },
        MtlPropertyType.Vec4 => new float[] { 0f, 0f, 0f, 0f },
        MtlPropertyType.String => "",
        MtlPropertyType.Hash => 0UL,
        _ => null
    };

    private void InitializeBuiltInSlotMappings()
    {
        // High confidence mappings for common game asset naming conventions
        _database.SlotMappings.Add(new SlotShaderMapping
        {
            Pattern = "_ALPHA",
            MatchType = "suffix",
            Shader = "yCh_trans",
            TemplateType = "Normal",
            ObservationCount = 100  // High confidence
        });
    }

    /// <summary>
    /// Initialize fallback templates based on commonly used shader types:
    ///   • gear
    ///   • trans (transparent overlay variants)
    ///   • PBR (t_BRDF)
    ///   • Illumination (t_Illumination + t_IlluminationMask)
    ///   • ModelMovie (T_Original_Movie_Mask)
    /// Each template's properties are also registered in the matching schema.
    /// </summary>
    private void InitializeFallbackTemplates()
    {
        // ── yCh_gear — gloves, boots, scarfs, heavy equipment ──
        AddFallbackTemplate("yCh_gear", "Normal", new()
        {
            ["g_fSpecFresnel"]  = (MtlPropertyType.Float, 0.85f),
            ["g_receivesSSR"]   = (MtlPropertyType.Float, 0.0f),
            ["colorMap"]        = (MtlPropertyType.String, ""),
            ["colorMap@ref"]    = (MtlPropertyType.Hash, 0UL),
            ["g_nrmMap"]        = (MtlPropertyType.String, ""),
            ["g_nrmMap@ref"]    = (MtlPropertyType.Hash, 0UL),
            ["g_mPixMsk"]       = (MtlPropertyType.String, ""),
            ["g_mPixMsk@ref"]   = (MtlPropertyType.Hash, 0UL),
            ["g_fSpecLevel"]    = (MtlPropertyType.Float, 0.75f),
            ["g_fSpecRough"]    = (MtlPropertyType.Float, 0.5f),
            ["exposure"]        = (MtlPropertyType.Float, 1.0f),
            ["g_specIntensity"] = (MtlPropertyType.Float, 0.1f),
            ["microDetail"]     = (MtlPropertyType.Int, 0),
            ["shadowObjBias"]   = (MtlPropertyType.Float, 60.0f),
            ["glow"]            = (MtlPropertyType.Float, 0.0f),
        });

        // ── yCh_trans — transparent gear overlays (shirt, underwear) ──
        AddFallbackTemplate("yCh_trans", "Normal", new()
        {
            ["g_fSpecFresnel"]  = (MtlPropertyType.Float, 0.85f),
            ["g_specIntensity"] = (MtlPropertyType.Float, 0.85f),
            ["microDetail"]     = (MtlPropertyType.Int, 0),
            ["colorMap"]        = (MtlPropertyType.String, ""),
            ["colorMap@ref"]    = (MtlPropertyType.Hash, 0UL),
            ["g_mPixMsk"]       = (MtlPropertyType.String, ""),
            ["g_mPixMsk@ref"]   = (MtlPropertyType.Hash, 0UL),
            ["PbrUvScrollX"]    = (MtlPropertyType.Float, 0.0f),
            ["PbrUvScrollY"]    = (MtlPropertyType.Float, 0.0f),
            ["g_fSpecRough"]    = (MtlPropertyType.Float, 0.85f),
            ["g_fSpecLevel"]    = (MtlPropertyType.Float, 1.0f),
            ["shadowObjBias"]   = (MtlPropertyType.Float, 0.0f),
            ["g_nrmMap"]        = (MtlPropertyType.String, ""),
            ["g_nrmMap@ref"]    = (MtlPropertyType.Hash, 0UL),
        });

        // ── yPBR::t_BRDF — default body/gear material ──
        AddFallbackTemplate("yPBR", "t_BRDF", new()
        {
            ["g_fBulbsY"]       = (MtlPropertyType.Float, 100.0f),
            ["g_fBulbsX"]       = (MtlPropertyType.Float, 200.0f),
            ["g_receivesSSR"]   = (MtlPropertyType.Float, 0.0f),
            ["g_fTexMaskLODEd"] = (MtlPropertyType.Float, 1000.0f),
            ["g_fTexMaskLODSt"] = (MtlPropertyType.Float, 200.0f),
            ["g_fExposure"]     = (MtlPropertyType.Float, 1.0f),
            ["g_separateUVs"]   = (MtlPropertyType.Int, 0),
            ["canAntialias"]    = (MtlPropertyType.Float, 1.0f),
            ["colorMap"]        = (MtlPropertyType.String, "black"),
            ["colorMap@ref"]    = (MtlPropertyType.Hash, 0UL),
            ["normalMap"]       = (MtlPropertyType.String, ""),
            ["normalMap@ref"]   = (MtlPropertyType.Hash, 0UL),
            ["specularMap"]     = (MtlPropertyType.String, ""),
            ["specularMap@ref"] = (MtlPropertyType.Hash, 0UL),
            ["g_fSpecLevel"]    = (MtlPropertyType.Float, 0.0f),
            ["bStandardLighting"] = (MtlPropertyType.Int, 1),
        });

        // ── yIllumination::t_Illumination — body glow / LED effect ──
        AddFallbackTemplate("yIllumination", "t_Illumination", new()
        {
            ["g_fBulbsY"]      = (MtlPropertyType.Float, 100.0f),
            ["g_fBulbsX"]      = (MtlPropertyType.Float, 200.0f),
            ["screen"]         = (MtlPropertyType.String, ""),
            ["maskMap"]        = (MtlPropertyType.String, ""),
        });

        // ── yIllumination::t_IlluminationMask — glow with mask ──
        AddFallbackTemplate("yIllumination", "t_IlluminationMask", new()
        {
            ["g_fBulbsY"]      = (MtlPropertyType.Float, 100.0f),
            ["g_fBulbsX"]      = (MtlPropertyType.Float, 200.0f),
            ["screen"]         = (MtlPropertyType.String, ""),
            ["maskMap"]        = (MtlPropertyType.String, ""),
            ["sampMaskMap"]    = (MtlPropertyType.String, ""),
            ["sampMaskMap@ref"] = (MtlPropertyType.Hash, 0UL),
        });

        // ── yModelMovie::T_Original_Movie_Mask — entrance tron video panel ──
        AddFallbackTemplate("yModelMovie", "T_Original_Movie_Mask", new()
        {
            ["g_fBulbsY"]       = (MtlPropertyType.Float, 100.0f),
            ["g_fBulbsX"]       = (MtlPropertyType.Float, 200.0f),
            ["g_receivesSSR"]   = (MtlPropertyType.Float, 0.0f),
            ["screen"]          = (MtlPropertyType.String, ""),
            ["maskMap"]         = (MtlPropertyType.String, ""),
            ["g_fTexMaskLODEd"] = (MtlPropertyType.Float, 1000.0f),
            ["movieU"]          = (MtlPropertyType.String, ""),
            ["g_fExposure"]     = (MtlPropertyType.Float, 1.0f),
            ["movieY"]          = (MtlPropertyType.String, ""),
            ["sampMaskMap"]     = (MtlPropertyType.String, ""),
            ["colorMap"]        = (MtlPropertyType.String, "black"),
            ["colorMap@ref"]    = (MtlPropertyType.Hash, 0UL),
            ["g_separateUVs"]   = (MtlPropertyType.Int, 0),
            ["g_fTexMaskLODSt"] = (MtlPropertyType.Float, 200.0f),
            ["canAntialias"]    = (MtlPropertyType.Float, 1.0f),
            ["movieV"]          = (MtlPropertyType.String, ""),
            ["sampMaskMap@ref"] = (MtlPropertyType.Hash, 0UL),
        });

        // Register every template property in its schema as a common property
        foreach (var (_, template) in _database.FallbackTemplates)
        {
            // Fallback schemas have a null game format. The per-target filters in GetShaders and
            // GetTemplateTypes leave them out until a scan assigns them a format.
            var schema = _database.GetOrCreateSchema(template.Shader, template.TemplateType, null);
            foreach (var (propName, pd) in template.Defaults)
            {
                // Only adds missing properties. A template registered later cannot overwrite the
                // type of a property that an earlier one already added to the same schema.
                if (!schema.Properties.ContainsKey(propName))
                {
                    schema.Properties[propName] = new ShaderPropertySchema
                    {
                        Name = propName,
                        Type = pd.Type,
                        IsCommon = true,
                        Source = "fallback_template"
                    };
                }
            }
        }
    }

    private void AddFallbackTemplate(string shader, string templateType,
        Dictionary<string, (MtlPropertyType Type, object? Value)> properties)
    {
        // Fallback templates are keyed "shader::template" with no format, while scanned profiles
        // are keyed "format::shader::template", so the two never collide.
        var key = $"{shader}::{templateType}";
        var profile = new ShaderProfile
        {
            Shader = shader,
            TemplateType = templateType,
            ProfileName = $"{shader}/{templateType} (Template)"
        };

        foreach (var (name, (type, value)) in properties)
        {
            profile.Defaults[name] = new PropertyDefault
            {
                Name = name,
                Type = type,
                Value = value,
                ComputationMethod = "template"
            };
        }

        _database.FallbackTemplates[key] = profile;
    }

    #endregion
}
