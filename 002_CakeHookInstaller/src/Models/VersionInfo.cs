using System.Text.Json.Serialization;

namespace CakeHookInstaller.Models;

/// <summary>A package's version.json manifest.</summary>
public class VersionInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "0.0.0";
    [JsonPropertyName("changelog")] public string? Changelog { get; set; }
    [JsonPropertyName("releaseDate")] public string? ReleaseDate { get; set; }
    [JsonPropertyName("gameTarget")] public string? GameTarget { get; set; }

    /// <summary>
    /// True when this version is higher than the given one, compared part by part as numbers
    /// (a leading "v" is ignored; a missing or unreadable part counts as 0).
    /// </summary>
    public bool IsNewerThan(string other)
    {
        static int[] Parts(string? v) => (v ?? "").Trim().TrimStart('v', 'V').Split('.')
            .Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
        var a = Parts(Version);
        var b = Parts(other);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }
}
