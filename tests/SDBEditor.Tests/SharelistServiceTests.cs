using SDBEditor.Handlers;
using SDBEditor.Models;
using SDBEditor.Services;
using Xunit;

namespace SDBEditor.Tests;

/// <summary>The online sharelist jobs, through SharelistDatabaseService against the in-memory stand-in.</summary>
[Collection("UserData")]
public class SharelistServiceTests : IDisposable
{
    private readonly UserDataFixture _fx;
    /// <summary>
    /// Stranger reuses this exact string, so both services see the same rows.
    /// </summary>
    private readonly string _connection = $"SupabaseUrl=memory://{Guid.NewGuid():N};SupabaseKey=test";
    private readonly SharelistDatabaseService _svc;
    private readonly string _dir = Directory.CreateTempSubdirectory("sharelists").FullName;

    public SharelistServiceTests(UserDataFixture fx)
    {
        _fx = fx;
        // Starts without stored keys so that uploads from earlier tests do not count as this
        // service's own.
        if (File.Exists(fx.UserDataFile)) File.Delete(fx.UserDataFile);
        _svc = new SharelistDatabaseService(_connection);
    }

    public void Dispose()
    {
        _svc.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>A fresh service on the same database whose user data has no keys.</summary>
    private SharelistDatabaseService Stranger()
    {
        if (File.Exists(_fx.UserDataFile)) File.Delete(_fx.UserDataFile);
        return new SharelistDatabaseService(_connection);
    }

    /// <summary>
    /// Writes the title, with spaces turned into underscores, as a .sharesdb file with ids
    /// 0x10000001 upward, each text "&lt;title&gt; line i", and version 1.2. For example,
    /// Sharelist("Keyed v2", entries: 5) writes Keyed_v2.sharesdb holding 5 entries.
    /// </summary>
    private async Task<string> Sharelist(string title, string description = "desc", int entries = 2)
    {
        var path = Path.Combine(_dir, title.Replace(' ', '_') + ".sharesdb");
        var list = Enumerable.Range(1, entries).Select(i => new SharelistEntry { HashId = (uint)(0x10000000 + i), Text = $"{title} line {i}" });
        Assert.True(await SharelistManager.ExportToFileAsync(path, new SharelistMetadata { Title = title, Description = description, Version = "1.2" }, list));
        return path;
    }

    [Fact]
    public async Task Upload_AnonymousWithGeneratedKey_StoresRowFromFileMetadata()
    {
        // forceAnonymous makes the row's Author "Anonymous" with IsAuthenticated false, and the
        // returned key parses as a GUID.
        var (id, key) = await _svc.UploadSharelistAsync(await Sharelist("Entrance Names", "Custom names", 3), forceAnonymous: true);
        Assert.True(id > 0);
        Assert.True(Guid.TryParse(key, out _));

        var row = await _svc.GetSharelistByIdAsync(id);
        Assert.Equal(("Entrance Names", "Custom names", "1.2", 3, "Anonymous"), (row!.Title, row.Description, row.Version, row.EntryCount, row.Author));
        Assert.False(row.IsAuthenticated);
        // The stored AuthorKey differs from the key handed back, while the local user data records
        // the pair as "id": "key".
        Assert.NotEqual(key, row.AuthorKey);
        Assert.True(_svc.IsUserSharelist(id));
        Assert.Contains($"\"{id}\": \"{key}\"", File.ReadAllText(_fx.UserDataFile));
    }

    [Fact]
    public async Task SearchAndBrowse_FilterByTitleAndAuthorOrderAndPage()
    {
        await _svc.UploadSharelistAsync(await Sharelist("Beta moves"), "Zed");
        await _svc.UploadSharelistAsync(await Sharelist("alpha moves"), "Amy");
        await _svc.UploadSharelistAsync(await Sharelist("Gamma names"), "Amy");

        // Search ignores case ("MOVES"), and title order does too, so "alpha moves" comes before
        // "Beta moves". Page 2 of size 2 over three title-sorted rows holds only the third. The
        // stats are 3 lists of 2 entries, giving 6 entries, from 2 authors.
        Assert.Equal(new[] { "alpha moves", "Beta moves" }, (await _svc.GetSharelistsAsync(searchQuery: "MOVES", sortBy: "title")).Select(s => s.Title));
        Assert.Equal(new[] { "alpha moves" }, (await _svc.GetSharelistsAsync(searchQuery: "moves", author: "Amy")).Select(s => s.Title));
        Assert.Equal(2, (await _svc.GetSharelistsAsync(author: "Amy")).Count);
        Assert.Equal(new[] { "Gamma names" }, (await _svc.GetSharelistsAsync(page: 2, pageSize: 2, sortBy: "title")).Select(s => s.Title));
        Assert.Equal(new[] { "Amy", "Zed" }, await _svc.GetAuthorsAsync());
        var stats = await _svc.GetStatisticsAsync();
        Assert.Equal((3, 6, 2), (stats.TotalSharelists, stats.TotalEntries, stats.UniqueAuthors));
    }

    [Fact]
    public async Task MySharelists_AreTheOnesWithALocalKey()
    {
        var (mine, _) = await _svc.UploadSharelistAsync(await Sharelist("Mine"));
        // Only rows whose keys are in the local user data count as the user's own, so the stranger
        // sees Theirs and not Mine.
        Assert.Equal(new[] { mine }, (await _svc.GetUserSharelistsAsync()).Select(s => s.Id));
        using var stranger = Stranger();
        await stranger.UploadSharelistAsync(await Sharelist("Theirs"));
        Assert.Equal(new[] { "Theirs" }, (await stranger.GetUserSharelistsAsync()).Select(s => s.Title));
    }

    [Fact]
    public async Task UpdateAndDelete_WorkWithTheRightKey_WrongKeyIsRefused()
    {
        var (id, key) = await _svc.UploadSharelistAsync(await Sharelist("Keyed"));
        using var stranger = Stranger();
        var v2 = await Sharelist("Keyed v2", entries: 5);

        // The service wraps the refusal, so the outer Exception carries
        // UnauthorizedAccessException; calling with no key fails as well, since the stranger holds
        // none for this id.
        var refused = await Assert.ThrowsAsync<Exception>(() => stranger.UpdateSharelistAsync(id, v2, "wrong-key"));
        Assert.IsType<UnauthorizedAccessException>(refused.InnerException);
        await Assert.ThrowsAsync<Exception>(() => stranger.DeleteSharelistAsync(id, "wrong-key"));
        await Assert.ThrowsAsync<Exception>(() => stranger.UpdateSharelistAsync(id, v2));

        // Holding the right key is enough: a service that never stored it can still update and
        // delete. A second delete of the gone row returns false instead of throwing.
        Assert.Equal(id, await stranger.UpdateSharelistAsync(id, v2, key));
        var row = await stranger.GetSharelistByIdAsync(id);
        Assert.Equal(("Keyed v2", 5), (row!.Title, row.EntryCount));
        Assert.True(await stranger.DeleteSharelistAsync(id, key));
        Assert.Null(await stranger.GetSharelistByIdAsync(id));
        Assert.False(await stranger.DeleteSharelistAsync(id, key));
    }

    [Fact]
    public async Task Download_WritesTheFileUnderAFreeNameAndCountsIt()
    {
        var source = await Sharelist("Downloaded");
        var (id, _) = await _svc.UploadSharelistAsync(source);
        var target = Directory.CreateDirectory(Path.Combine(_dir, "dl")).FullName;

        // Downloading the same list twice does not overwrite: the second copy gets a _1 suffix.
        // Both downloads count, and the file matches the uploaded bytes.
        var first = await _svc.DownloadSharelistAsync(id, target);
        var second = await _svc.DownloadSharelistAsync(id, target);
        Assert.Equal(Path.Combine(target, "Downloaded.sharesdb"), first);
        Assert.Equal(Path.Combine(target, "Downloaded_1.sharesdb"), second);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(first));
        Assert.Equal(2, (await _svc.GetSharelistByIdAsync(id))!.Downloads);
        Assert.Equal(new[] { id }, _svc.GetDownloadedSharelists());
        await Assert.ThrowsAsync<Exception>(() => _svc.DownloadSharelistAsync(9999, target));

        // An update is reported until it has been downloaded again.
        await _svc.UpdateSharelistAsync(id, await Sharelist("Downloaded v2"));
        Assert.True(await _svc.HasUpdatesAsync(id));
        await _svc.DownloadSharelistAsync(id, target);
        Assert.False(await _svc.HasUpdatesAsync(id));
    }

    [Fact]
    public async Task UserData_AnUnreadableFileIsKeptBesideTheOneSavedOverIt()
    {
        // Truncated JSON with its closing braces missing. Saving new keys must first keep the
        // unreadable text as user_sharelists.json.bak; the test then deletes that backup so later
        // tests start clean.
        const string damaged = "{ \"SharelistKeys\": { \"5\": \"key-of-five\" ";
        File.WriteAllText(_fx.UserDataFile, damaged);
        using var svc = new SharelistDatabaseService(_connection);

        await svc.UploadSharelistAsync(await Sharelist("After damage"));
        Assert.Equal(damaged, File.ReadAllText(_fx.UserDataFile + ".bak"));
        File.Delete(_fx.UserDataFile + ".bak");
    }

    [Fact]
    public async Task SecretKeys_ExportImportAndClaimAnonymousUploads()
    {
        var (id, key) = await _svc.UploadSharelistAsync(await Sharelist("Claimable"));
        var export = Path.Combine(_dir, "keys.json");
        _svc.ExportSecretKeys(export);

        using var stranger = Stranger();
        // Before importing the keys, the stranger can claim nothing. After importing them, it
        // claims the one anonymous upload, which then belongs to user-1 and is authenticated. A
        // later claim by user-2 gets 0 because the row is already claimed.
        Assert.Equal(0, await stranger.ClaimAnonymousSharelistsAsync("user-1"));
        stranger.ImportSecretKeys(export);
        Assert.True(stranger.IsUserSharelist(id));
        Assert.Equal(1, await stranger.ClaimAnonymousSharelistsAsync("user-1"));
        var row = await stranger.GetSharelistByIdAsync(id);
        Assert.Equal(("user-1", true), (row!.UserId, row.IsAuthenticated));
        Assert.Equal(0, await stranger.ClaimAnonymousSharelistsAsync("user-2"));
        // A missing key file makes ImportSecretKeys throw rather than import nothing.
        Assert.Throws<Exception>(() => stranger.ImportSecretKeys(Path.Combine(_dir, "missing.json")));
    }

    [Fact]
    public async Task Realtime_ReportsUploadsUpdatesDownloadsAndDeletes()
    {
        var seen = new List<RealtimeEventType>();
        using var sub = _svc.SharelistEvents.Subscribe(e => { lock (seen) seen.Add(e.Type); });
        await _svc.InitializeRealtimeAsync();

        var (id, key) = await _svc.UploadSharelistAsync(await Sharelist("Live"));
        await _svc.DownloadSharelistAsync(id, _dir);
        using var watch = await _svc.SubscribeToSharelistAsync(id);
        await _svc.UpdateSharelistAsync(id, await Sharelist("Live v2"), key);
        await _svc.DeleteSharelistAsync(id, key);

        // Compared as a sequence, so order matters. An upload gives NewUpload, then UserUpload,
        // and a download gives the count update, then UserDownload. The update of this subscribed
        // id gives four events, and the delete gives two.
        Assert.Equal(new[]
        {
            RealtimeEventType.NewUpload, RealtimeEventType.UserUpload,
            RealtimeEventType.DownloadCountUpdate, RealtimeEventType.UserDownload,
            RealtimeEventType.SharelistUpdated, RealtimeEventType.UpdateAvailable, RealtimeEventType.SpecificSharelistUpdate, RealtimeEventType.UserUpdate,
            RealtimeEventType.SharelistDeleted, RealtimeEventType.UserDelete,
        }, seen);
    }

    [Fact]
    public async Task DatabaseServiceManager_StartsFromAppConfig()
    {
        var manager = DatabaseServiceManager.Instance;
        // The singleton refuses to hand out SharedDatabaseService until InitializeAsync succeeds,
        // which here needs no connection string from the test. A new instance it creates reads the
        // same database. Reset at the end returns it to the uninitialised state for later tests.
        Assert.Throws<InvalidOperationException>(() => manager.SharedDatabaseService);
        Assert.True(await manager.InitializeAsync());
        Assert.True(manager.IsDatabaseAvailable());
        var (id, _) = await manager.SharedDatabaseService.UploadSharelistAsync(await Sharelist("Shared"));
        using var second = manager.CreateNewServiceInstance();
        Assert.Equal("Shared", (await second.GetSharelistByIdAsync(id))!.Title);
        manager.Reset();
    }
}
