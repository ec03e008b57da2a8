namespace CakeHookInstaller.Models;

/// <summary>
/// Addresses of the release storage. The storage base address and the anon key come from the
/// CAKE_STORAGE_URL and CAKE_STORAGE_ANON_KEY environment variables; by default they point at the
/// storage stand-in (stubs/StorageStandIn) on this machine.
/// </summary>
public static class SupabaseConfig
{
    public static string StorageUrl =>
        (Environment.GetEnvironmentVariable("CAKE_STORAGE_URL") ?? "http://127.0.0.1:54380/storage/v1/object").TrimEnd('/');

    public static string AnonKey => Environment.GetEnvironmentVariable("CAKE_STORAGE_ANON_KEY") ?? "anon";

    private const string Bucket = "releases";

    /// <summary>Where uploads go (PUT with the service key).</summary>
    public static string AuthStorageUrl => $"{StorageUrl}/{Bucket}";

    private static string PublicUrl => $"{StorageUrl}/public/{Bucket}";

    public static string VersionUrl => $"{PublicUrl}/version.json";
    public static string DownloadUrl => $"{PublicUrl}/cakehook.zip";
    public static string InstallerVersionUrl => $"{PublicUrl}/installer_version.json";
    public static string InstallerDownloadUrl => $"{PublicUrl}/installer.zip";

    public static string CakeViewZipFor(GameTarget t) => $"cakeview_{t.ToTag()}.zip";
    public static string CakeViewVersionFileFor(GameTarget t) => $"cakeview_version_{t.ToTag()}.json";
    public static string CakeViewVersionUrlFor(GameTarget t) => $"{PublicUrl}/{CakeViewVersionFileFor(t)}";
    public static string CakeViewDownloadUrlFor(GameTarget t) => $"{PublicUrl}/{CakeViewZipFor(t)}";
}
