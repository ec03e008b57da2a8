/*
 * Tests SdbLib directly. It creates files in each format, saves them with or without mangling,
 * opens them again and toggles mangling on disk. It also runs the in-memory edits: add, update,
 * remove, search, find-and-replace, merge, diff and stats. Sample builds the three-entry file most
 * tests start from, and its entries 1 and 3 share the text "Hello World", which the search,
 * replace and stats counts rely on. Files go in a per-instance temporary folder deleted in
 * Dispose.
 */
using SdbLib;
using Xunit;

namespace SdbLib.Tests;

public class SdbLibTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sdblib").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    private static SdbFile Sample(SdbFormat format = SdbFormat.Legacy, bool mangled = false)
    {
        var file = SdbCrypto.Create(format, mangled);
        file.Add(0x10000001, "Hello World");
        file.Add(0x10000002, "Ünïcode ☃ text");
        file.Add(0x10000003, "Hello World");
        return file;
    }

    /// <summary>
    /// Every pairing of format and mangling; the format is only compared for mangled files.
    /// </summary>
    [Theory]
    [InlineData(SdbFormat.Legacy, false)]
    [InlineData(SdbFormat.Legacy, true)]
    [InlineData(SdbFormat.WWE2K26, false)]
    [InlineData(SdbFormat.WWE2K26, true)]
    public void CreateSaveOpen_RoundTripsEveryFormat(SdbFormat format, bool mangled)
    {
        string path = PathOf("KID_US.sdb");
        Sample(format, mangled).Save(path);

        Assert.Equal(mangled, SdbCrypto.IsMangled(path));
        var back = SdbCrypto.Open(path);
        Assert.Equal(mangled, back.IsMangled);
        if (mangled)
            Assert.Equal(format, back.Format);
        Assert.Equal(3, back.Count);
        Assert.Equal("Ünïcode ☃ text", back.GetText(0x10000002));
        Assert.Equal("Hello World", back.GetText(0x10000003));
        // A mangled file must not contain the plain UTF-8 bytes of "Hello World" anywhere.
        if (mangled)
            Assert.Equal(-1, File.ReadAllBytes(path).AsSpan().IndexOf("Hello World"u8));
    }

    [Fact]
    public void ToggleMangle_FlipsStateAndKeepsTexts()
    {
        string path = PathOf("KID_US.sdb");
        Sample().Save(path);

        // ToggleMangle rewrites the file in place; applying it twice returns to the plain state
        // with the texts unchanged.
        SdbCrypto.ToggleMangle(path);
        Assert.True(SdbCrypto.IsMangled(path));
        Assert.Equal("Hello World", SdbCrypto.Open(path).GetText(0x10000001));

        SdbCrypto.ToggleMangle(path);
        Assert.False(SdbCrypto.IsMangled(path));
        Assert.Equal("Ünïcode ☃ text", SdbCrypto.Open(path).GetText(0x10000002));
    }

    [Fact]
    public void Search_IsCaseInsensitiveAndEmptyQueryReturnsAll()
    {
        var file = Sample();
        // "hello" matches both "Hello World" entries, and an empty query returns all three.
        Assert.Equal(2, file.Search("hello").Count);
        Assert.Equal(3, file.Search("").Count);
        Assert.Empty(file.Search("absent"));
    }

    [Fact]
    public void AddUpdateRemove_ChangeTheSavedFile()
    {
        var file = Sample();
        // Adding an existing guid returns false and changes nothing; Add(text) picks the guid
        // itself and returns it, here 0x10000004.
        Assert.False(file.Add(0x10000001, "duplicate guid"));
        uint next = file.Add("New entry");
        Assert.Equal(0x10000004u, next);
        Assert.True(file.Update(0x10000001, "Changed"));
        Assert.False(file.Update(0x7FFFFFFF, "missing"));
        Assert.True(file.Remove(0x10000002));
        Assert.False(file.Remove(0x10000002));

        string path = PathOf("edit.sdb");
        file.Save(path);
        var back = SdbCrypto.Open(path);
        // Three entries: 3 + 1 added − 1 removed.
        Assert.Equal(3, back.Count);
        Assert.Equal("Changed", back.GetText(0x10000001));
        Assert.Null(back.GetByGuid(0x10000002));
        Assert.Equal("New entry", back.GetText(next));
    }

    [Fact]
    public void FindAndReplace_CaseRulesAndCount()
    {
        var file = Sample();
        // Case-sensitive "HELLO" matches nothing. By default, case is ignored, so both "Hello
        // World" entries change and the count is 2. An empty search string changes nothing.
        Assert.Equal(0, file.FindAndReplace("HELLO", "Bye", caseSensitive: true));
        Assert.Equal(2, file.FindAndReplace("HELLO", "Bye"));
        Assert.Equal("Bye World", file.GetText(0x10000001));
        Assert.Equal(0, file.FindAndReplace("", "x"));
    }

    [Fact]
    public void Merge_SkipsOrOverwritesConflicts()
    {
        var other = SdbCrypto.Create();
        other.Add(0x10000001, "Other text");
        other.Add(0x20000000, "Only in other");

        var skip = Sample();
        // The tuple reads added, skipped, overwritten: 0x20000000 is added, and the 0x10000001
        // conflict is either skipped, keeping "Hello World", or overwritten.
        Assert.Equal((1, 1, 0), skip.Merge(other));
        Assert.Equal("Hello World", skip.GetText(0x10000001));

        var overwrite = Sample();
        Assert.Equal((1, 0, 1), overwrite.Merge(other, MergeStrategy.OverwriteConflicts));
        Assert.Equal("Other text", overwrite.GetText(0x10000001));
        Assert.Equal("Only in other", overwrite.GetText(0x20000000));
    }

    [Fact]
    public void Diff_ReportsOnlyInEachSideAndModified()
    {
        var source = Sample();
        var target = Sample();
        Assert.True(source.Diff(target).AreEqual);

        target.Remove(0x10000003);
        // A change of case alone counts as a modification in the diff.
        target.Update(0x10000001, "hello world");
        target.Add(0x30000000, "new");
        var diff = source.Diff(target);
        Assert.Equal(0x10000003u, Assert.Single(diff.OnlyInSource).Guid);
        Assert.Equal(0x30000000u, Assert.Single(diff.OnlyInTarget).Guid);
        Assert.Equal("hello world", Assert.Single(diff.Modified).TargetText);
    }

    [Fact]
    public void Stats_CountsUniqueEmptyAndDuplicates()
    {
        var file = Sample(SdbFormat.WWE2K26, true);
        // Whitespace-only text counts as empty. Four entries hold three distinct texts ("Hello
        // World", the Unicode one, " "), and the second "Hello World" is the one duplicate.
        file.Add(0x10000010, " ");
        var stats = file.GetStats();
        Assert.Equal(4, stats.TotalEntries);
        Assert.Equal(3, stats.UniqueTexts);
        Assert.Equal(1, stats.EmptyEntries);
        Assert.Equal(1, stats.DuplicateTexts);
        Assert.Equal(0x10000001u, stats.MinGuid);
        Assert.Equal(0x10000010u, stats.MaxGuid);
        Assert.True(stats.IsMangled);
        Assert.Equal(SdbFormat.WWE2K26, stats.Format);
    }

    [Fact]
    public void Open_UnknownHeaderTagOrShortData_Throws()
    {
        string path = PathOf("bad.sdb");
        // A first byte of 0x42 is not a known header tag, so Open throws InvalidDataException,
        // while IsMangled just returns false. A 4-byte array gives ArgumentException, and a
        // missing path gives FileNotFoundException.
        File.WriteAllBytes(path, [0x42, 0, 0, 0, 0, 0, 0, 0]);
        Assert.Throws<InvalidDataException>(() => SdbCrypto.Open(path));
        Assert.False(SdbCrypto.IsMangled(path));
        Assert.Throws<ArgumentException>(() => SdbCrypto.Open(new byte[4]));
        Assert.Throws<FileNotFoundException>(() => SdbCrypto.Open(PathOf("missing.sdb")));
    }
}
