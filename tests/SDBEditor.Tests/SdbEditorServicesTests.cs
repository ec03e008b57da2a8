/*
 * Exercises the SDB editor's local services with user data kept under the UserDataFixture's
 * temporary root. It saves, imports, exports and merges the glyph mapping, and converts
 * private-use glyph characters to bracketed labels and back. It also writes, reads back and
 * imports a .sharesdb sharelist. GlyphMappingConfig.Instance and SharelistManager.Instance are
 * shared singletons, so each test clears their collections before use. The class also sits in the
 * non-parallel "UserData" collection.
 */
using SDBEditor.Handlers;
using SDBEditor.Models;
using SDBEditor.Services;
using Xunit;

namespace SDBEditor.Tests;

/// <summary>The local jobs: glyph mapping, glyph labels, and the .sharesdb file.</summary>
[Collection("UserData")]
public class SdbEditorServicesTests
{
    private readonly UserDataFixture _fx;

    public SdbEditorServicesTests(UserDataFixture fx) => _fx = fx;

    [Fact]
    public void GlyphMapping_SavedLoadedImportedAndMerged()
    {
        var config = GlyphMappingConfig.Instance;
        config.Mappings.Clear();
        config.SetMapping('\uE010', "Cross", "#3366FF", "circle", "xbox");
        config.Author = "me";
        config.Save();
        // Checks that saving lands under the fixture root, which follows the XDG_CONFIG_HOME the
        // fixture set, and not in the real user profile.
        Assert.StartsWith(_fx.Root, GlyphMappingConfig.SettingsPath);

        var loaded = GlyphMappingConfig.ImportFrom(GlyphMappingConfig.SettingsPath);
        Assert.Equal(("Cross", "#3366FF", "circle", "me"), (loaded.GetEntry('\uE010')!.Label, loaded.GetEntry('\uE010')!.Color, loaded.GetEntry('\uE010')!.Shape, loaded.Author));

        var export = Path.Combine(_fx.Root, "export.json");
        var other = GlyphMappingConfig.GenerateStarter();
        other.ExportTo(export);
        int merged = config.MergeFrom(GlyphMappingConfig.ImportFrom(export));
        Assert.Equal(other.Mappings.Count, merged);
        Assert.Equal("A", config.GetEntry('\uE010')!.Label);
        Assert.Equal("·A", config.GetEntry('\uE000')!.Label);
        Assert.Equal("me", config.Author);

        // Text that is not JSON makes ImportFrom throw instead of returning an empty mapping.
        File.WriteAllText(export, "not json");
        Assert.ThrowsAny<Exception>(() => GlyphMappingConfig.ImportFrom(export));
    }

    [Fact]
    public void Glyphs_ShownAsLabelsAndTypedBack()
    {
        var config = GlyphMappingConfig.Instance;
        config.Mappings.Clear();
        config.SetMapping('\uE123', "Taunt", "#FF0000", "badge", "custom");
        string raw = "Press \uE010 then \uE123 or \uF000";

        string display = SdbSpecialCharacters.ToDisplay(raw);
        Assert.Equal("Press [A] then [Taunt] or [U+F000]", display);
        // ToRaw reverses the display text exactly and matches labels without regard to case
        // ("[taunt]"), while [U+0041] and an unknown bracketed phrase pass through unchanged.
        Assert.Equal(raw, SdbSpecialCharacters.ToRaw(display));
        Assert.Equal("\uE123", SdbSpecialCharacters.ToRaw("[taunt]"));
        Assert.Equal("[U+0041] [too long to be a label token]", SdbSpecialCharacters.ToRaw("[U+0041] [too long to be a label token]"));
    }

    [Fact]
    public async Task Sharelist_ExportedReadBackAndImportedIntoAnSdb()
    {
        var manager = SharelistManager.Instance;
        manager.Entries.Clear();
        // The text holds a newline, a comma and a backslash, so the export has to encode them and
        // read them back intact.
        manager.Entries.Add(new SharelistEntry { HashId = 0x10000001, Text = "New text\nsecond line, with comma \\ slash" });
        manager.Entries.Add(new SharelistEntry { HashId = 0x20000000, Text = "Added" });
        // The third entry repeats id 0x10000001 and is dropped, which is why Entries ends with 2.
        manager.Entries.Add(new SharelistEntry { HashId = 0x10000001, Text = "duplicate id is ignored" });
        var metadata = new SharelistMetadata { Title = "List", Version = "2.0", OnlineId = 7, Description = "two\nlines" };
        metadata.Updates.Add(new SharelistUpdate { VersionTag = "2.0", EntriesAdded = 1 });
        string path = Path.Combine(_fx.Root, "list.sharesdb");
        Assert.True(await manager.ExportToFileAsync(path, metadata));

        var back = SharelistManager.GetFileMetadata(path);
        Assert.Equal(("List", "2.0", 7, "two\nlines", "2.0"), (back.Title, back.Version, back.OnlineId, back.Description, back.Updates.Single().VersionTag));
        // Exactly two "HashID:" lines with a comma: the duplicate was not written, and the newline
        // inside the first text did not split its line.
        Assert.Equal(2, File.ReadAllLines(path).Count(l => l.StartsWith("HashID:") && l.Contains(',')));

        var sdb = SdbLib.SdbCrypto.Create();
        sdb.Add(0x10000001, "Old text");
        sdb.Add(0x30000000, "Untouched");
        // One existing id (0x10000001) is replaced and one new id (0x20000000) is added, while
        // 0x30000000 keeps its text.
        Assert.Equal((1, 1), manager.ImportIntoSdb(path, sdb));
        Assert.Equal("New text\nsecond line, with comma \\ slash", sdb.GetText(0x10000001));
        Assert.Equal("Added", sdb.GetText(0x20000000));
        // Importing also makes the file's metadata the manager's CurrentMetadata.
        Assert.Equal(7, manager.CurrentMetadata!.OnlineId);
        Assert.Equal(2, manager.Entries.Count);
        // Replacing an entry with another entry's id is skipped, and the replaced id stays taken.
        manager.Entries[0] = new SharelistEntry { HashId = 0x20000000, Text = "id of the other entry" };
        manager.Entries.Add(new SharelistEntry { HashId = 0x10000001, Text = "still a duplicate" });
        Assert.Equal(2, manager.Entries.Count);

        // The entry line comes before a broken Update line, yet the import throws and 0x40000000
        // is never added, so nothing is applied from a file that fails to parse.
        File.WriteAllText(path, "HashID: 0x40000000, Never applied\nUpdate: {not json\n");
        Assert.ThrowsAny<Exception>(() => manager.ImportIntoSdb(path, sdb));
        Assert.False(sdb.ContainsGuid(0x40000000));
    }

    [Fact]
    public void HandlersSdbFile_SaveToBytesKeepsTheFilesOwnPath()
    {
        string path = Path.Combine(_fx.Root, "KID_US.sdb");
        // This is the Handlers SdbCrypto, a different type from SdbLib.SdbCrypto used above.
        // SaveToBytes of a freshly opened file must equal the bytes on disk, and SourcePath keeps
        // the path it was opened from.
        var file = SDBEditor.Handlers.SdbCrypto.Create();
        file.Add(0x10000001, "Hello");
        file.Save(path);
        var opened = SDBEditor.Handlers.SdbCrypto.Open(path);

        Assert.Equal(File.ReadAllBytes(path), opened.SaveToBytes());
        Assert.Equal(path, opened.SourcePath);
    }
}
