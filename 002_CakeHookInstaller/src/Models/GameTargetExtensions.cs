using System;

namespace CakeHookInstaller.Models;

/// <summary>
/// Helpers for converting the GameTarget enum to/from its display,
/// .exe-name, and manifest-tag representations. Keeping these in
/// one place means the UI, the installer, the updater process, and
/// the IPC server can all use the same strings without drifting.
/// </summary>
public static class GameTargetExtensions
{
    /// <summary>
    /// Compact tag used in version.json and IPC payloads. Lowercase,
    /// no spaces, matches what `SupabaseConfig.CakeViewVersionFileFor`
    /// expects.
    /// </summary>
    public static string ToTag(this GameTarget t)
        => t == GameTarget.WWE2K26 ? "2k26" : "2k25";

    /// <summary>Long display label shown on buttons / cards.</summary>
    public static string ToDisplay(this GameTarget t)
        => t == GameTarget.WWE2K26 ? "WWE 2K26" : "WWE 2K25";

    /// <summary>Short display label for the status line / launch button.</summary>
    public static string ToShortDisplay(this GameTarget t)
        => t == GameTarget.WWE2K26 ? "2K26" : "2K25";

    /// <summary>Exact executable filename the installer hunts for.</summary>
    public static string ToExeName(this GameTarget t)
        => t == GameTarget.WWE2K26 ? "WWE2K26_x64.exe" : "WWE2K25_x64.exe";

    /// <summary>
    /// Parse a tag string (case-insensitive) back into a GameTarget.
    /// Unknown / null -> WWE2K25 to preserve legacy behaviour for
    /// every caller that predates the 2K26 picker.
    /// </summary>
    public static GameTarget FromTag(string? tag)
    {
        // Null or empty falls back to 2K25, the same as any unrecognised tag.
        if (string.IsNullOrEmpty(tag))
            return GameTarget.WWE2K25;

        // Trimmed and lowercased first, so " WWE2K26 " and "2K26" both parse.
        var t = tag.Trim().ToLowerInvariant();
        // Only these three spellings mean 2K26. Anything else, such as "2k27", becomes 2K25, so
        // ToTag(FromTag(x)) always yields "2k26" or "2k25".
        return t is "2k26" or "26" or "wwe2k26"
            ? GameTarget.WWE2K26
            : GameTarget.WWE2K25;
    }
}
