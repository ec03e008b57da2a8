using System.IO;
using System.Net.Http;
using System.Text.Json;
using CakeHookInstaller.Models;

namespace CakeHookInstaller.Services;

/// <summary>
/// Holds the latest manifests from the store and the CakeHook version read from disk. Network and
/// file failures come back as null, false or an error tuple instead of being thrown.
/// </summary>
public class SupabaseService : IDisposable
{
    private readonly HttpClient _httpClient;
    private string? _installedVersion;

    public VersionInfo? LatestVersion { get; private set; }
    public VersionInfo? LatestCakeViewVersion { get; private set; }
    public VersionInfo? LatestCakeView26Version { get; private set; }
    public bool UpdateAvailable { get; private set; }
    public bool CakeViewAvailable { get; private set; }
    public bool CakeView26Available { get; private set; }
    public string? InstalledVersion => _installedVersion;

    public SupabaseService()
    {
        // This shared client carries only the anon key. Uploads build their own client, so the
        // service key never lands in these default headers.
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Add("apikey", SupabaseConfig.AnonKey);
    }

    /// <summary>
    /// Fetch a per-game CakeView version.json without mutating any
    /// state on this service. Used by the installer when it wants to
    /// check both games at once, and by the Updater IPC server. The
    /// older <see cref="CheckForUpdatesAsync"/> still fetches the
    /// default 2K25 manifest into <see cref="LatestCakeViewVersion"/>
    /// so legacy call sites keep working.
    /// </summary>
    public async Task<VersionInfo?> FetchCakeViewVersionAsync(GameTarget target)
    {
        try
        {
            var url = SupabaseConfig.CakeViewVersionUrlFor(target);
            // The changing t query value stops intermediate caches from returning an older
            // manifest.
            var response = await _httpClient.GetAsync(
                $"{url}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync();
            // A non-success status, a network error, malformed JSON or a literal null body all end
            // as null.
            var info = JsonSerializer.Deserialize<VersionInfo>(json);
            // Stamp the target tag in case the JSON didn't carry one
            // (some old manifests predate the gameTarget field).
            if (info != null && string.IsNullOrEmpty(info.GameTarget))
                info.GameTarget = target.ToTag();
            return info;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> CheckForUpdatesAsync(string? gamePath = null)
    {
        try
        {
            // Without a game path, the version read by an earlier call is kept.
            if (!string.IsNullOrEmpty(gamePath))
                _installedVersion = GetInstalledVersion(gamePath);

            // Fetch version.json (CakeHook release)
            var response = await _httpClient.GetAsync(
                $"{SupabaseConfig.VersionUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
            // If this fetch fails, LatestVersion and UpdateAvailable keep whatever an earlier call
            // set.
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                LatestVersion = JsonSerializer.Deserialize<VersionInfo>(json);

                if (LatestVersion != null)
                    UpdateAvailable = LatestVersion.IsNewerThan(_installedVersion ?? "0.0.0");
            }

            // Also check CakeView version (2K25 default). For checking
            // both target games in a single pass, use
            // FetchCakeViewVersionAsync instead.
            LatestCakeViewVersion = await FetchCakeViewVersionAsync(GameTarget.WWE2K25);
            // Available only means a manifest could be fetched, not that it is newer than the
            // installed one.
            CakeViewAvailable = LatestCakeViewVersion != null;

            // Also probe 2K26 so the installer/updater has a shot
            // at knowing whether a 2K26 build is available without
            // switching the version.json location.
            LatestCakeView26Version = await FetchCakeViewVersionAsync(GameTarget.WWE2K26);
            CakeView26Available = LatestCakeView26Version != null;

            // The result depends only on the CakeHook manifest; the two CakeView probes never
            // change it.
            return LatestVersion != null;
        }
        catch
        {
            return false;
        }
    }

    public async Task<string?> DownloadReleaseAsync(IProgress<(long current, long total)>? progress = null)
    {
        return await DownloadFileAsync(SupabaseConfig.DownloadUrl, "cakehook", progress);
    }

    public async Task<string?> DownloadCakeViewAsync(IProgress<(long current, long total)>? progress = null,
        GameTarget target = GameTarget.WWE2K25)
    {
        var url = SupabaseConfig.CakeViewDownloadUrlFor(target);
        var prefix = target == GameTarget.WWE2K26 ? "cakeview_26" : "cakeview";
        return await DownloadFileAsync(url, prefix, progress);
    }

    internal async Task<string?> DownloadFileAsync(string url, string prefix, IProgress<(long current, long total)>? progress = null)
    {
        string? tempPath = null;
        try
        {
            // Completing on headers lets the body stream to disk instead of being buffered in
            // memory first.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header the total is -1 in every progress report, so
            // consumers must handle an unknown total.
            var totalBytes = response.Content.Headers.ContentLength ?? -1;
            tempPath = Path.Combine(Path.GetTempPath(), $"{prefix}_{Guid.NewGuid()}.zip");

            using var contentStream = await response.Content.ReadAsStreamAsync();
            using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            var buffer = new byte[8192];
            long totalRead = 0;
            int bytesRead;

            // Progress is reported after each read of at most 8192 bytes, so a 1 MB package yields
            // at least 128 reports.
            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead);
                totalRead += bytesRead;
                progress?.Report((totalRead, totalBytes));
            }

            // The file stream closes when this method returns, so the caller can open the path at
            // once; only a failed download deletes the file.
            return tempPath;
        }
        catch
        {
            // The streams are closed by now, so a partly written file can be removed.
            if (tempPath != null) { try { File.Delete(tempPath); } catch { } }
            return null;
        }
    }

    /// <summary>
    /// Upload the CakeHook release package + version.json using the
    /// service_role key. Returns (success, errorMessage) so the UI can
    /// show a human-readable reason instead of a generic "Upload failed".
    /// </summary>
    public async Task<(bool Success, string? Error)> UploadReleaseAsync(string zipPath, VersionInfo versionInfo, string serviceKey)
    {
        return await UploadPackageAsync(zipPath, versionInfo, serviceKey, "cakehook.zip", "version.json");
    }

    /// <summary>
    /// Upload a CakeView package to the target game's dedicated zip
    /// + version.json slot. Preserves the historical behaviour when
    /// called without a target: 2K25.
    /// </summary>
    public async Task<(bool Success, string? Error)> UploadCakeViewAsync(string zipPath, VersionInfo versionInfo,
        string serviceKey, GameTarget target = GameTarget.WWE2K25)
    {
        // Stamp the game tag on the version.json before upload so
        // clients can't accidentally attach a 2K25 package to a 2K26
        // install (or vice versa).
        if (string.IsNullOrEmpty(versionInfo.GameTarget))
            versionInfo.GameTarget = target.ToTag();

        // The tag is only filled when empty, so a GameTarget already set on versionInfo is
        // uploaded unchanged even if it differs from target. The caller's object is modified.
        return await UploadPackageAsync(
            zipPath,
            versionInfo,
            serviceKey,
            SupabaseConfig.CakeViewZipFor(target),
            SupabaseConfig.CakeViewVersionFileFor(target));
    }

    /// <summary>
    /// Shared upload path for both CakeHook and CakeView. Uploads the
    /// zip first and version.json second — if the first PUT fails we
    /// don't touch version.json, so the remote state never ends up
    /// with a mismatched pair (new version metadata pointing at an
    /// old zip).
    /// </summary>
    private async Task<(bool Success, string? Error)> UploadPackageAsync(
        string zipPath, VersionInfo versionInfo, string serviceKey,
        string zipFileName, string versionFileName)
    {
        try
        {
            // A per-call client keeps the service key in this client's headers only, and it is
            // discarded with the client.
            using var uploadClient = new HttpClient();
            uploadClient.DefaultRequestHeaders.Add("apikey", serviceKey);
            uploadClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", serviceKey);
            // x-upsert lets the PUT overwrite an existing object at the same path instead of
            // failing.
            uploadClient.DefaultRequestHeaders.Add("x-upsert", "true");

            // Upload zip
            var zipBytes = await File.ReadAllBytesAsync(zipPath);
            var zipContent = new ByteArrayContent(zipBytes);
            zipContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");

            var zipResponse = await uploadClient.PutAsync(
                $"{SupabaseConfig.AuthStorageUrl}/{zipFileName}", zipContent);
            if (!zipResponse.IsSuccessStatusCode)
            {
                var body = await SafeReadAsStringAsync(zipResponse);
                return (false, $"Zip upload failed ({(int)zipResponse.StatusCode} {zipResponse.ReasonPhrase}): {body}");
            }

            // Upload version.json
            var json = JsonSerializer.Serialize(versionInfo, new JsonSerializerOptions { WriteIndented = true });
            var jsonContent = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            // Reached only after the zip PUT succeeded. If this PUT fails, the new zip is already
            // live next to the previous version.json.
            var versionResponse = await uploadClient.PutAsync(
                $"{SupabaseConfig.AuthStorageUrl}/{versionFileName}", jsonContent);
            if (!versionResponse.IsSuccessStatusCode)
            {
                var body = await SafeReadAsStringAsync(versionResponse);
                return (false, $"Version-json upload failed ({(int)versionResponse.StatusCode} {versionResponse.ReasonPhrase}): {body}");
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, $"Exception: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static async Task<string> SafeReadAsStringAsync(HttpResponseMessage resp)
    {
        try
        {
            var s = await resp.Content.ReadAsStringAsync();
            // Bodies over 300 characters are cut, so a 1,000-character error page becomes its
            // first 300 characters plus an ellipsis.
            if (s.Length > 300) s = s[..300] + "…";
            return string.IsNullOrWhiteSpace(s) ? "(empty body)" : s;
        }
        catch
        {
            return "(could not read body)";
        }
    }

    public void SaveInstalledVersion(string gamePath, string version)
    {
        try
        {
            var versionFile = Path.Combine(gamePath, "plugins", "cakehook_version.txt");
            var directory = Path.GetDirectoryName(versionFile);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(versionFile, version);
            // The cached value changes only after the write succeeds; any failure is swallowed and
            // leaves it as it was.
            _installedVersion = version;
        }
        catch { }
    }

    private string? GetInstalledVersion(string gamePath)
    {
        try
        {
            var versionFile = Path.Combine(gamePath, "plugins", "cakehook_version.txt");
            if (File.Exists(versionFile))
                return File.ReadAllText(versionFile).Trim();
        }
        catch { }
        return null;
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
