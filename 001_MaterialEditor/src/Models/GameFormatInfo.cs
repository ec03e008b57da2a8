namespace MaterialEditor.Models;

/// <summary>
/// Maps a detected MTLs/MTL! file's version fields to a concrete <see cref="GameTarget"/>.
/// <list type="bullet">
///   <item><description>MTLs v5 (any mtl-block) → WWE 2K23</description></item>
///   <item><description>MTLs v6 + MTL! v1 → 2K24</description></item>
///   <item><description>MTLs v6 + MTL! v3 → 2K25</description></item>
///   <item><description>MTLs v6 + MTL! v4 → 2K26</description></item>
/// </list>
/// Unknown combinations fall back to 2K26 so that detection never throws.
/// </summary>
public static class GameFormatInfo
{
    /// <summary>
    /// Return the (mtlsVersion, mtlBlockVersion) uint pair that should be written
    /// into a newly-saved material file for the requested game target.
    /// </summary>
    public static (uint version, uint mtlBlockVersion) GetVersions(GameTarget target) => target switch
    {
        GameTarget.WWE_2K21      => (5, 0),
        GameTarget.WWE_2K22_Beta => (5, 0),
        GameTarget.WWE_2K22      => (5, 0),
        GameTarget.WWE_2K23      => (5, 0),
        GameTarget.WWE_2K24      => (6, 1),
        GameTarget.WWE_2K25      => (6, 3),
        GameTarget.WWE_2K26      => (6, 4),
        _                        => (6, 4)
    };

    /// <summary>
    /// Detect a game target from the raw uint pair read out of the MTLs header.
    /// </summary>
    public static GameTarget DetectFromVersions(uint mtlsVersion, uint mtlBlockVersion) => mtlsVersion switch
    {
        5 => GameTarget.WWE_2K23,
        6 => mtlBlockVersion switch
        {
            1 => GameTarget.WWE_2K24,
            3 => GameTarget.WWE_2K25,
            4 => GameTarget.WWE_2K26,
            _ => GameTarget.WWE_2K26
        },
        _ => GameTarget.WWE_2K26
    };

    /// <summary>
    /// Return the human-readable name of a game target.
    /// </summary>
    public static string GetDisplayName(GameTarget target) => target switch
    {
        GameTarget.WWE_2K21      => "WWE 2K21",
        GameTarget.WWE_2K22_Beta => "WWE 2K22 Beta",
        GameTarget.WWE_2K22      => "WWE 2K22",
        GameTarget.WWE_2K23      => "WWE 2K23",
        GameTarget.WWE_2K24      => "WWE 2K24",
        GameTarget.WWE_2K25      => "WWE 2K25",
        GameTarget.WWE_2K26      => "WWE 2K26",
        _                        => target.ToString()
    };

    /// <summary>
    /// True if both targets are written with the same version pair.
    /// </summary>
    public static bool IsSameFormat(GameTarget left, GameTarget right)
    {
        // Compares by written version pair, so the V5 targets 2K21 through 2K23 count as one
        // format.
        var (leftVersion, leftBlockVersion) = GetVersions(left);
        var (rightVersion, rightBlockVersion) = GetVersions(right);
        // Any two targets outside the switch also match each other and 2K26, since all of them
        // fall back to (6, 4).
        return leftVersion == rightVersion && leftBlockVersion == rightBlockVersion;
    }

    /// <summary>
    /// Return a short format generation label for a game target.
    /// </summary>
    public static string GetFormatGeneration(GameTarget target) => target switch
    {
        GameTarget.WWE_2K21 or GameTarget.WWE_2K22_Beta or
        GameTarget.WWE_2K22 or GameTarget.WWE_2K23 => FORMAT_KEY_V5,
        GameTarget.WWE_2K24 => "V6/V1",
        GameTarget.WWE_2K25 => "V6/V3",
        GameTarget.WWE_2K26 => "V6/V4",
        _ => "Unknown"
    };

    /// <summary>
    /// Canonical Format Key constant for V5 files — use these when comparing against
    /// <see cref="GetDatabaseFormatKey(GameTarget)"/> results instead of bare string literals.
    /// </summary>
    public const string FORMAT_KEY_V5 = "V5";

    /// <summary>Format Key for MTLs v6 + MTL! block v1 (2K24).</summary>
    public const string FORMAT_KEY_V6_V1 = "V6_V1";

    /// <summary>Format Key for MTLs v6 + MTL! block v3 (2K25).</summary>
    public const string FORMAT_KEY_V6_V3 = "V6_V3";

    /// <summary>Format Key for MTLs v6 + MTL! block v4 (coarse key covering both
    /// inline and JMTL layouts). Prefer the finer-grained keys below in new code.</summary>
    public const string FORMAT_KEY_V6_V4 = "V6_V4";

    /// <summary>Format Key for MTLs v6 + MTL! block v4 with inline materials
    /// (no external .jmtl companion files).</summary>
    public const string FORMAT_KEY_V6_V4_INLINE = "V6_V4_INLINE";

    /// <summary>Format Key for MTLs v6 + MTL! block v4 with external .jmtl companion files.</summary>
    public const string FORMAT_KEY_V6_V4_JMTL = "V6_V4_JMTL";

    /// <summary>
    /// Return a canonical format key string for a game target.
    /// Used for template loading and database selection.
    /// <para>
    /// For <see cref="GameTarget.WWE_2K26"/> this is the coarse V6_V4 bucket. Callers that need
    /// the JMTL-vs-inline distinction should use <see cref="GetDatabaseFormatKey(MtlFile)"/>
    /// with a loaded <see cref="MtlFile"/> instead.
    /// </para>
    /// </summary>
    public static string GetDatabaseFormatKey(GameTarget target) => target switch
    {
        GameTarget.WWE_2K21 or GameTarget.WWE_2K22_Beta or
        GameTarget.WWE_2K22 or GameTarget.WWE_2K23 => FORMAT_KEY_V5,
        GameTarget.WWE_2K24 => FORMAT_KEY_V6_V1,
        GameTarget.WWE_2K25 => FORMAT_KEY_V6_V3,
        GameTarget.WWE_2K26 => FORMAT_KEY_V6_V4,
        _ => "Unknown"
    };

    /// <summary>
    /// Return a refined format key for a loaded <see cref="MtlFile"/>, distinguishing
    /// the 2K26 inline and JMTL layouts that
    /// <see cref="GetDatabaseFormatKey(GameTarget)"/> collapses into a single V6_V4 bucket.
    /// A file with a <see cref="MtlFile.JmtlSourceDir"/> is treated as JMTL, otherwise as inline.
    /// </summary>
    public static string GetDatabaseFormatKey(MtlFile mtl)
    {
        // Only the V6_V4 bucket is refined; every other key comes back unchanged.
        var coarse = GetDatabaseFormatKey(mtl.DetectedGame);
        if (coarse != FORMAT_KEY_V6_V4)
            return coarse;

        // The bucket is V6_V4 — figure out which outer layout this specific file uses.
        return mtl.JmtlSourceDir is null
            ? FORMAT_KEY_V6_V4_INLINE
            : FORMAT_KEY_V6_V4_JMTL;
    }

    /// <summary>
    /// Return the human-readable display name for a format key.
    /// </summary>
    public static string GetFormatDisplayName(string formatKey) => formatKey switch
    {
        FORMAT_KEY_V5      => "2K21-2K23",
        FORMAT_KEY_V6_V1   => "2K24",
        FORMAT_KEY_V6_V3   => "2K25",
        FORMAT_KEY_V6_V4   => "2K26",
        FORMAT_KEY_V6_V4_INLINE => "2K26 inline",
        FORMAT_KEY_V6_V4_JMTL => "2K26 JMTL",
        _                  => formatKey
    };

    /// <summary>
    /// Return a list of game names that share this format (for display purposes).
    /// </summary>
    public static string GetFormatGameNames(string formatKey) => formatKey switch
    {
        FORMAT_KEY_V5      => "WWE 2K21, 2K22, 2K23",
        FORMAT_KEY_V6_V1   => "WWE 2K24",
        FORMAT_KEY_V6_V3   => "WWE 2K25",
        FORMAT_KEY_V6_V4   => "WWE 2K26",
        FORMAT_KEY_V6_V4_INLINE => "WWE 2K26 (inline arena/prop)",
        FORMAT_KEY_V6_V4_JMTL => "WWE 2K26 (character JMTL)",
        _                  => "Unknown"
    };

    /// <summary>
    /// Return the format keys compatible with a target game, in fallback order.
    /// </summary>
    public static string[] GetCompatibleFormatKeys(GameTarget target) => target switch
    {
        GameTarget.WWE_2K21 or GameTarget.WWE_2K22_Beta or
        GameTarget.WWE_2K22 or GameTarget.WWE_2K23 =>
            new[] { FORMAT_KEY_V5 },
        GameTarget.WWE_2K24 =>
            new[] { FORMAT_KEY_V6_V1, FORMAT_KEY_V6_V3, FORMAT_KEY_V6_V4_INLINE, FORMAT_KEY_V6_V4_JMTL, FORMAT_KEY_V6_V4 },
        GameTarget.WWE_2K25 =>
            new[] { FORMAT_KEY_V6_V3, FORMAT_KEY_V6_V1, FORMAT_KEY_V6_V4_INLINE, FORMAT_KEY_V6_V4_JMTL, FORMAT_KEY_V6_V4 },
        GameTarget.WWE_2K26 =>
            new[] { FORMAT_KEY_V6_V4_JMTL, FORMAT_KEY_V6_V4_INLINE, FORMAT_KEY_V6_V4, FORMAT_KEY_V6_V3, FORMAT_KEY_V6_V1 },
        _ =>
            new[] { FORMAT_KEY_V6_V4_JMTL, FORMAT_KEY_V6_V4_INLINE, FORMAT_KEY_V6_V4 }
    };

    /// <summary>
    /// Return compatible source format keys for a loaded file, including sibling families.
    /// </summary>
    public static string[] GetCompatibleFormatKeys(string formatKey) => formatKey switch
    {
        FORMAT_KEY_V5 => new[] { FORMAT_KEY_V5 },
        FORMAT_KEY_V6_V1 => new[] { FORMAT_KEY_V6_V1 },
        FORMAT_KEY_V6_V3 => new[] { FORMAT_KEY_V6_V3 },
        FORMAT_KEY_V6_V4_JMTL => new[] { FORMAT_KEY_V6_V4_JMTL, FORMAT_KEY_V6_V4_INLINE, FORMAT_KEY_V6_V4 },
        FORMAT_KEY_V6_V4_INLINE => new[] { FORMAT_KEY_V6_V4_INLINE, FORMAT_KEY_V6_V4_JMTL, FORMAT_KEY_V6_V4 },
        FORMAT_KEY_V6_V4 => new[] { FORMAT_KEY_V6_V4_JMTL, FORMAT_KEY_V6_V4_INLINE, FORMAT_KEY_V6_V4 },
        _ => new[] { formatKey }
    };
}
