using System.IO.Compression;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using CakeHookInstaller.Models;
using CakeHookInstaller.Services;
using Xunit;

namespace CakeHookInstaller.Tests;

[Collection("Storage")]
public class InstallerServicesTests
{
    private readonly StorageFixture _st;

    public InstallerServicesTests(StorageFixture st) => _st = st;

    /// <summary>
    /// The changelog is derived from the version, so "1.4.0" gives "notes 1.4.0". This lets a test
    /// tell which manifest the service actually read.
    /// </summary>
    private static string Manifest(string version, string? target = null) =>
        JsonSerializer.Serialize(new VersionInfo { Version = version, Changelog = "notes " + version, ReleaseDate = "2026-12-01", GameTarget = target });

    /// <summary>
    /// The payload is stored without compression, so a size of 40_000 gives a zip a little over
    /// 40,000 bytes. That is large enough for the download test to expect more than one progress
    /// report. The zip is written under Root, outside the bucket, so it is not served until it is
    /// copied in.
    /// </summary>
    private string Zip(string name, int size)
    {
        string path = Path.Combine(_st.Root, name);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var w = new BinaryWriter(zip.CreateEntry("payload.bin", CompressionLevel.NoCompression).Open()))
            w.Write(new byte[size]);
        return path;
    }

    [Fact]
    public async Task CheckForUpdates_ComparesTheHookWithTheInstalledOneAndFetchesBothViewers()
    {
        _st.Put("version.json", Manifest("1.4.0"));
        _st.Put("cakeview_version_2k25.json", Manifest("2.0.0", "2k25"));
        // This manifest carries no game target, yet the test expects "2k26" back. The service must
        // therefore fill in the target of the 2K26 viewer itself.
        _st.Put("cakeview_version_2k26.json", "{\"version\":\"3.1.0\"}");
        string game = _st.Root + "/game";
        using var svc = new SupabaseService();
        svc.SaveInstalledVersion(game, "1.3.9");

        Assert.True(await svc.CheckForUpdatesAsync(game));
        Assert.Equal("1.3.9", svc.InstalledVersion);
        Assert.True(svc.UpdateAvailable);
        Assert.Equal("notes 1.4.0", svc.LatestVersion!.Changelog);
        Assert.Equal("2.0.0", svc.LatestCakeViewVersion!.Version);
        Assert.Equal("2k26", svc.LatestCakeView26Version!.GameTarget);

        // 1.10.0 must count as newer than the served 1.4.0. Versions are therefore compared number
        // by number, not as text, where "1.10.0" would sort before "1.4.0".
        svc.SaveInstalledVersion(game, "1.10.0");
        Assert.True(await svc.CheckForUpdatesAsync(game));
        Assert.False(svc.UpdateAvailable);
    }

    [Fact]
    public async Task ManifestThatIsNotJson_GivesNoVersion()
    {
        // Both manifests are unparsable on purpose. The expected result is false and null rather
        // than an exception.
        _st.Put("version.json", "<html>not json</html>");
        _st.Put("cakeview_version_2k26.json", "{ broken");
        using var svc = new SupabaseService();
        Assert.False(await svc.CheckForUpdatesAsync());
        Assert.Null(await svc.FetchCakeViewVersionAsync(GameTarget.WWE2K26));
    }

    [Fact]
    public async Task DownloadPackages_ReportProgressAndWriteTheZip()
    {
        // Each zip is copied over its served name, overwriting whatever an earlier test left
        // there.
        File.Copy(Zip("hook.zip", 40_000), Path.Combine(_st.Bucket, "cakehook.zip"), true);
        File.Copy(Zip("view.zip", 20_000), Path.Combine(_st.Bucket, "cakeview_2k26.zip"), true);
        using var svc = new SupabaseService();
        var reports = new List<(long, long)>();
        var progress = new SyncProgress(reports.Add);

        var hook = await svc.DownloadReleaseAsync(progress);
        Assert.NotNull(hook);
        Assert.Equal(File.ReadAllBytes(Path.Combine(_st.Bucket, "cakehook.zip")), File.ReadAllBytes(hook));
        Assert.True(reports.Count > 1);
        // The last report is (received, total). Both must equal the written file's size, so the
        // download ends at a known full length.
        Assert.Equal(new FileInfo(hook).Length, reports[^1].Item1);
        Assert.Equal(reports[^1].Item1, reports[^1].Item2);

        var view = await svc.DownloadCakeViewAsync(null, GameTarget.WWE2K26);
        Assert.Equal("payload.bin", ZipFile.OpenRead(view!).Entries.Single().FullName);
        // No test puts a cakeview_2k25.zip in the bucket, so this download is expected to give
        // null.
        Assert.Null(await svc.DownloadCakeViewAsync(null, GameTarget.WWE2K25));
    }

    [Fact]
    public async Task InstallerUpdate_ChecksItsManifestAndDownloadsItsPackage()
    {
        using var svc = new InstallerUpdateService();
        _st.Put("installer_version.json", Manifest("0.0.1"));
        // 0.0.1 is below the running installer's version, so no update is found; 999.0.0 is above
        // it. The manifest is read at call time, so overwriting it between the two checks is
        // enough.
        Assert.False(await svc.CheckForUpdatesAsync());

        _st.Put("installer_version.json", Manifest("999.0.0"));
        File.Copy(Zip("installer.zip", 10_000), Path.Combine(_st.Bucket, "installer.zip"), true);
        Assert.True(await svc.CheckForUpdatesAsync());
        Assert.Equal("999.0.0", svc.LatestInstallerVersion!.Version);
        long last = 0;
        var path = await svc.DownloadUpdateAsync(new SyncProgress(p => last = p.Item1));
        Assert.Equal(new FileInfo(path!).Length, last);
    }

    [Fact]
    public void StateFile_WrittenAndReadBack()
    {
        // Both calls write to the same state file under the fixture's XDG_CONFIG_HOME. The second
        // call must keep what the first stored, as the load below checks both values.
        InstallerStateService.RememberCakeViewInstall(GameTarget.WWE2K26, "/games/view26");
        InstallerStateService.RememberGamePath(GameTarget.WWE2K25, "/games/2k25");
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, InstallerStateService.StatePath);
        var state = InstallerStateService.Load();
        Assert.Equal("/games/view26", state.CakeView26InstallDir);
        Assert.Equal("/games/2k25", state.Game25Path);
        Assert.Null(state.CakeView25InstallDir);
        Assert.NotEmpty(state.LastUpdated);
    }

    [Fact]
    public async Task Upload_WithTheServiceKeyStoresZipAndManifest_WrongKeyIsRefused()
    {
        using var svc = new SupabaseService();
        string zip = Zip("release.zip", 1000);
        var refused = await svc.UploadReleaseAsync(zip, new VersionInfo { Version = "9.9.9" }, "wrong-key");
        Assert.False(refused.Success);
        Assert.Contains("401", refused.Error);

        // Fetching the manifest right after the upload shows that the upload wrote the zip and a
        // manifest holding the version, the changelog and the "2k26" target.
        var ok = await svc.UploadCakeViewAsync(zip, new VersionInfo { Version = "4.0.0", Changelog = "new" }, StorageFixture.ServiceKey, GameTarget.WWE2K26);
        Assert.True(ok.Success, ok.Error);
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(Path.Combine(_st.Bucket, "cakeview_2k26.zip")));
        var fetched = await svc.FetchCakeViewVersionAsync(GameTarget.WWE2K26);
        Assert.Equal(("4.0.0", "2k26", "new"), (fetched!.Version, fetched.GameTarget, fetched.Changelog));
    }

    [Fact]
    public async Task IpcServer_AnswersEachCommandAndStopsOnDispose()
    {
        // check_view_update reads this manifest, so 5.0.0 is reported as latest against a current
        // version of 4.9.
        _st.Put("cakeview_version_2k26.json", Manifest("5.0.0"));
        var server = new UpdaterIpcServer();
        BeginUpdateRequest? begun = null;
        bool shutdown = false;
        server.BeginUpdateRequested += r => begun = r;
        server.ShutdownRequested += () => shutdown = true;
        server.Start();
        try
        {
            using var client = new NamedPipeClientStream(".", UpdaterIpcServer.PIPE_NAME, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(5000);
            // leaveOpen is true on both wrappers, so only the client's using closes the pipe.
            var reader = new StreamReader(client, Encoding.UTF8, false, 4096, true);
            var writer = new StreamWriter(client, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
            async Task<JsonElement> Ask(string line)
            {
                await writer.WriteLineAsync(line);
                return JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement;
            }

            // The command is padded and upper case, so the server must trim it and ignore case
            // before matching.
            Assert.Equal("pong", (await Ask("{\"cmd\":\" PING \"}")).GetProperty("cmd").GetString());

            var check = await Ask("{\"cmd\":\"check_view_update\",\"target\":\"WWE2K26\",\"current\":\"4.9\"}");
            Assert.True(check.GetProperty("available").GetBoolean());
            Assert.Equal("5.0.0", check.GetProperty("latest").GetString());
            Assert.Equal("2k26", check.GetProperty("target").GetString());

            // The target is accepted as "2k26" as well as the enum name "WWE2K26". The request
            // fields reach the BeginUpdateRequested handler as Target, InstallDir and CakeViewPid.
            var begin = await Ask("{\"cmd\":\"begin_view_update\",\"target\":\"2k26\",\"current\":\"4.9\",\"install_dir\":\"/v\",\"view_pid\":42}");
            Assert.True(begin.GetProperty("started").GetBoolean());
            Assert.Equal((GameTarget.WWE2K26, "/v", 42), (begun!.Target, begun.InstallDir, begun.CakeViewPid));

            // A line that is not JSON is answered with ok false and an error, and the connection
            // stays usable for the next command.
            var bad = await Ask("this is not json");
            Assert.False(bad.GetProperty("ok").GetBoolean());
            Assert.Equal("Invalid JSON", bad.GetProperty("error").GetString());
            Assert.Equal("Unknown cmd: fly", (await Ask("{\"cmd\":\"fly\"}")).GetProperty("error").GetString());

            Assert.True((await Ask("{\"cmd\":\"shutdown\"}")).GetProperty("ok").GetBoolean());
            // The shutdown handler has already run by the time the reply is read.
            Assert.True(shutdown);
        }
        finally
        {
            server.Dispose();
        }
        // IsRunning may turn false only after Dispose returns, so it is polled for up to 50 × 20
        // ms = 1 s.
        for (int i = 0; i < 50 && server.IsRunning; i++) await Task.Delay(20);
        Assert.False(server.IsRunning);
    }

    /// <summary>Reports on the calling thread, so the test sees every report before the call returns.</summary>
    private sealed class SyncProgress(Action<(long, long)> report) : IProgress<(long, long)>
    {
        public void Report((long, long) value) => report(value);
    }
}
