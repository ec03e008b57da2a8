using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using CakeHookInstaller.Models;

namespace CakeHookInstaller.Services;

/// <summary>
/// Persists installer-wide state to %APPDATA%\CakeInstaller\state.json.
/// </summary>
public class InstallerStateService
{
    public class StateData
    {
        /// <summary>Full path to the currently-running installer exe.</summary>
        public string? InstallerPath { get; set; }

        /// <summary>Where CakeView 25 was last successfully installed.</summary>
        public string? CakeView25InstallDir { get; set; }

        /// <summary>Where CakeView 26 was last successfully installed.</summary>
        public string? CakeView26InstallDir { get; set; }

        /// <summary>WWE25 game folder — populated when the user picks/verifies a 25 game path.</summary>
        public string? Game25Path { get; set; }

        /// <summary>WWE26 game folder — populated when the user picks/verifies a 26 game path.</summary>
        public string? Game26Path { get; set; }

        /// <summary>UTC ISO timestamp of when this state was last written.</summary>
        public string LastUpdated { get; set; } = "";
    }

    private const string FOLDER_NAME = "CakeInstaller";
    private const string FILE_NAME = "state.json";

    public static string StateFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FOLDER_NAME);

    public static string StatePath => Path.Combine(StateFolder, FILE_NAME);

    /// <summary>
    /// Never throws. A missing, unreadable or malformed file, and a JSON literal null, all give an
    /// empty StateData, so callers can't tell a first run from a damaged file.
    /// </summary>
    public static StateData Load()
    {
        try
        {
            if (!File.Exists(StatePath)) return new StateData();
            var json = File.ReadAllText(StatePath);
            return JsonSerializer.Deserialize<StateData>(json) ?? new StateData();
        }
        catch
        {
            return new StateData();
        }
    }

    public static void Save(StateData data)
    {
        try
        {
            Directory.CreateDirectory(StateFolder);
            // Overwritten on every save, so any LastUpdated the caller set is discarded. The "o"
            // format gives a UTC round-trip timestamp with its offset.
            data.LastUpdated = DateTimeOffset.UtcNow.ToString("o");
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(StatePath, json);
        }
        catch
        {
            // State is best-effort; failing to persist must never break the installer.
        }
    }

    /// <summary>Records this installer's full path so children can find it even if folders move.</summary>
    public static void SaveInstallerPath()
    {
        try
        {
            var exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exe)) return;
            var s = Load();
            // Paths are compared case-insensitively, and the file is rewritten only when the
            // stored path differs.
            if (!string.Equals(s.InstallerPath, exe, StringComparison.OrdinalIgnoreCase))
            {
                s.InstallerPath = exe;
                Save(s);
            }
        }
        catch { }
    }

    public static void RememberCakeViewInstall(GameTarget target, string installDir)
    {
        try
        {
            // Load, change one field, then save the whole object, so the other fields keep their
            // stored values.
            var s = Load();
            // Any target other than WWE2K26 is stored in the 25 slot.
            if (target == GameTarget.WWE2K26) s.CakeView26InstallDir = installDir;
            else s.CakeView25InstallDir = installDir;
            Save(s);
        }
        catch { }
    }

    public static void RememberGamePath(GameTarget target, string gamePath)
    {
        try
        {
            var s = Load();
            if (target == GameTarget.WWE2K26) s.Game26Path = gamePath;
            else s.Game25Path = gamePath;
            Save(s);
        }
        catch { }
    }
}
