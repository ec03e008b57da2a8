using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using CakeHookInstaller.Models;

namespace CakeHookInstaller.Services;

/// <summary>
/// The installer's own updates: its version manifest and package (a zip of the installer's files)
/// from the release storage, and the replacement of the running installer.
/// </summary>
public class InstallerUpdateService : IDisposable
{
    private readonly HttpClient _httpClient = new();

    public InstallerUpdateService()
    {
        _httpClient.DefaultRequestHeaders.Add("apikey", SupabaseConfig.AnonKey);
    }

    public string CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    public VersionInfo? LatestInstallerVersion { get; private set; }

    /// <summary>True when the manifest names a version newer than the running one; false on any failure.</summary>
    public async Task<bool> CheckForUpdatesAsync()
    {
        try
        {
            var json = await _httpClient.GetStringAsync(
                $"{SupabaseConfig.InstallerVersionUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
            LatestInstallerVersion = JsonSerializer.Deserialize<VersionInfo>(json);
            return LatestInstallerVersion != null && LatestInstallerVersion.IsNewerThan(CurrentVersion);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Downloads the package to a temporary file; null on failure.</summary>
    public async Task<string?> DownloadUpdateAsync(IProgress<(long downloaded, long total)>? progress = null)
    {
        using var storage = new SupabaseService();
        return await storage.DownloadFileAsync(SupabaseConfig.InstallerDownloadUrl, "installer", progress);
    }

    /// <summary>
    /// Unpacks the package and starts a script that waits for this process to end, copies the new
    /// files over the installer's folder and starts the installer again. The caller then shuts down.
    /// </summary>
    public bool ApplyUpdate(string packagePath)
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;
            var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var staging = Path.Combine(Path.GetTempPath(), $"installer_update_{Guid.NewGuid():N}");
            ZipFile.ExtractToDirectory(packagePath, staging);
            int pid = Environment.ProcessId;
            var script = Path.Combine(staging, "apply_update.cmd");
            File.WriteAllText(script,
                $"@echo off\r\n:wait\r\ntasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 >nul & goto wait)\r\n" +
                $"xcopy /E /Y /Q \"{staging}\\*\" \"{appDir}\\\" >nul\r\nstart \"\" \"{exe}\"\r\n");
            var psi = new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { CreateNoWindow = true, UseShellExecute = false };
            return Process.Start(psi) != null;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose() => _httpClient.Dispose();
}
