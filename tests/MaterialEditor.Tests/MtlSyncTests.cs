/*
 * Runs the MtlSync console program in-process in each of its modes (plain sync, --ref, --bake,
 * --hash-root, --pipe and --dump) and checks exit codes, printed output and the material files it
 * rewrites. Each test builds its inputs with a Samples instance under a temporary root. It then
 * calls Run, which invokes the MtlSync entry point by reflection with console output, and input if
 * given, redirected. Results are read back with MtlFileService. Dispose resets the static
 * JmtlFileService.EnableBuildVerification flag to false so its value does not carry into later
 * tests, then deletes the temporary files.
 */
using System.Reflection;
using System.Text.Json;
using MaterialEditor.Models;
using MaterialEditor.Services;
using Xunit;

namespace MaterialEditor.Tests;

/// <summary>
/// Console.SetOut and Console.SetIn change process-wide streams, so tests in this collection must
/// not run alongside each other or their captured output would mix.
/// </summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection { }

/// <summary>Each mode of MtlSync, run through the program's own Main.</summary>
[Collection("Console")]
public class MtlSyncTests : IDisposable
{
    /// <summary>
    /// Owns the temporary root; every file a test writes lives under it and is deleted when this
    /// class is disposed.
    /// </summary>
    private readonly Samples _s = new();

    public void Dispose()
    {
        JmtlFileService.EnableBuildVerification = false;
        _s.Dispose();
    }

    /// <summary>
    /// Calls the program's static Main with args as its single string[] argument and returns its
    /// int exit code with everything it printed. The old streams are restored in finally, so a Main
    /// that throws still leaves the console usable for later tests.
    /// </summary>
    private static (int Code, string Out) Run(string? stdin, params string[] args)
    {
        var main = Assembly.Load("MtlSync").EntryPoint!;
        var (oldOut, oldIn) = (Console.Out, Console.In);
        var output = new StringWriter();
        try
        {
            Console.SetOut(output);
            // Only pipe mode reads input; a null stdin leaves the current Console.In in place.
            if (stdin != null) Console.SetIn(new StringReader(stdin));
            int code = (int)main.Invoke(null, new object[] { args })!;
            return (code, output.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetIn(oldIn);
        }
    }

    /// <summary>
    /// Creates the folder Root/parts... if needed and returns its full path; for example,
    /// Dir("plain", "Materials") gives &lt;Root&gt;/plain/Materials. Calling it again for the same
    /// parts just returns the existing folder.
    /// </summary>
    private string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine(new[] { _s.Root }.Concat(parts).ToArray())).FullName;

    [Fact]
    public void SyncFile_RewritesTheCompanionFolderAndStub()
    {
        // Leftover.jmtl is a copy of Body.jmtl that no slot names, so sync must delete it while
        // keeping the Body and Head slots.
        string path = _s.WriteDual(Dir("plain"));
        string leftover = Path.Combine(Dir("plain", "Materials"), "Leftover.jmtl");
        File.WriteAllBytes(leftover, File.ReadAllBytes(Path.Combine(Dir("plain", "Materials"), "Body.jmtl")));

        Assert.Equal(0, Run(null, path).Code);
        Assert.False(File.Exists(leftover));
        var back = new MtlFileService().ReadFile(path);
        Assert.Equal(new[] { "Body", "Head" }, back.Materials.Select(m => m.Name));

        // An inline file has no companion folder, and syncing it must leave its bytes exactly as
        // written.
        string inline = _s.WriteInline(Dir("inline"));
        var before = File.ReadAllBytes(inline);
        Assert.Equal(0, Run(null, inline).Code);
        Assert.Equal(before, File.ReadAllBytes(inline));
    }

    [Fact]
    public void SyncFile_KeepsASlotsLinkToAnotherMaterialsFolder()
    {
        var file = Samples.File();
        // Points slot 0's TOC hash at a Materials_Alt folder instead of the file's own Materials
        // folder, and the copy below makes that target exist; sync must keep this hash rather than
        // rewrite it to its own path.
        file.TocEntryHashes[0] = TextureRefService.ComputeFnv1aLower("Characters/Foo/Materials_Alt/Body.jmtl");
        file.SyncTocHashesToMaterials();
        string path = _s.WriteDual(_s.CharDir, "foo.mtls", file);
        File.Copy(Path.Combine(_s.CharDir, "Materials", "Body.jmtl"), Path.Combine(Dir("mod", "Characters", "Foo", "Materials_Alt"), "Body.jmtl"));

        Assert.Equal(0, Run(null, path).Code);
        Assert.Equal(file.TocEntryHashes[0], new MtlFileService().ReadFile(path).TocEntryHashes[0]);
    }

    [Fact]
    public void MissingInput_ExitsWith2()
    {
        // Sync, --ref with a missing reference, and --bake with a missing database all exit with
        // 2, while --dump reports a missing file with 1.
        Assert.Equal(2, Run(null, Path.Combine(_s.Root, "missing.mtls")).Code);
        Assert.Equal(2, Run(null, "--ref", Path.Combine(_s.Root, "missing.mtls"), "x.mtls").Code);
        Assert.Equal(2, Run(null, "--bake", Path.Combine(_s.Root, "missing.tsv"), "x.mtls").Code);
        Assert.Equal(1, Run(null, "--dump", Path.Combine(_s.Root, "missing.mtls")).Code);
    }

    [Fact]
    public void Bake_WritesReportHeaderOnceAndOneLinePerDecision()
    {
        // The target sits at mod/Arena/Ring, so the report and the rewritten hash use paths from
        // the mod root, such as Arena/Ring/foo.mtls and Arena/Ring/Materials/Body.jmtl.
        string target = _s.WriteDual(Dir("mod", "Arena", "Ring"));
        string db = Path.Combine(_s.Root, "jmtl.tsv");
        // One tab-separated line of hash and game path; the hash equals Head's TOC hash from
        // Samples.File (0xABCD000000000001), so Head counts as vanilla, while Body's
        // 0xABCD000000000000 is not listed.
        File.WriteAllText(db, "ABCD000000000001\tArena/Vanilla/Materials/Head.jmtl\n");
        string report = Path.Combine(_s.Root, "report.tsv");

        // Two runs append to one report: the header must appear only once, and the TOC lines add
        // up to 2 slots times 2 runs, which is 4.
        Assert.Equal(0, Run(null, "--bake", db, target, "--report", report, "--verify").Code);
        Assert.Equal(0, Run(null, "--bake", db, target, "--report", report).Code);

        var lines = File.ReadAllLines(report);
        Assert.Single(lines, l => l.StartsWith("# MtlSync bake report v2"));
        var toc = lines.Where(l => l.Contains("\tTOC\t")).ToList();
        Assert.Equal(4, toc.Count);
        // Head's hash is vanilla and stays; Body's matches nothing and is rewritten to its own path.
        Assert.Contains(toc, l => l.StartsWith("Arena/Ring/foo.mtls\tHead\tTOC\tABCD000000000001\tABCD000000000001\tvanilla"));
        Assert.Contains(toc, l => l.StartsWith("Arena/Ring/foo.mtls\tBody\tTOC\tABCD000000000000\t") && l.Contains("\trewritten\tArena/Ring/Materials/Body.jmtl"));
        var baked = new MtlFileService().ReadFile(target);
        Assert.Equal(TextureRefService.ComputeFnv1aLower("Arena/Ring/Materials/Body.jmtl"), baked.TocEntryHashes[0]);
        Assert.Equal(0xABCD000000000001UL, baked.TocEntryHashes[1]);

        // An inline file (no companion folder) is baked in place and stays inline.
        string inline = _s.WriteInline(Dir("mod", "Arena", "Inline"));
        Assert.Equal(0, Run(null, "--bake", db, inline, "--report", report).Code);
        var inlineBaked = new MtlFileService().ReadFile(inline);
        // Baking an inline file keeps its shader and all nine properties that Samples.Pbr gives a
        // material.
        Assert.Equal(("yCh_standardPBR", 9), (inlineBaked.Materials[0].Shader, inlineBaked.Materials[0].Properties.Count));
        Assert.Equal(TextureRefService.ComputeFnv1aLower("Arena/Inline/Materials/Body.jmtl"), inlineBaked.TocEntryHashes[0]);
        Assert.Equal(0xABCD000000000001UL, inlineBaked.TocEntryHashes[1]);
        Assert.Contains(File.ReadAllLines(report), l => l.StartsWith("Arena/Inline/foo.mtls\tBody\tTOC\t"));
    }

    [Fact]
    public void Ref_ImportsTocHashesBySlotNameIntoACompanionFolderFile()
    {
        // Source slots are Body, then Head, with hashes ...01 and ...02; the target lists Head,
        // then "Body:1".
        var source = Samples.File();
        source.TocEntryHashes[0] = 0x1234567800000001UL;
        source.TocEntryHashes[1] = 0x1234567800000002UL;
        string src = _s.WriteInline(Dir("ref"), "vanilla.mtls", source);
        var target = Samples.File(materials: new[] { Samples.Pbr("Head"), Samples.Pbr("Body:1") });
        string dst = _s.WriteDual(Dir("target"), "foo.mtls", target);

        Assert.Equal(0, Run(null, "--ref", src, dst).Code);
        var back = new MtlFileService().ReadFile(dst);
        // The reversed order proves hashes are matched by slot name rather than by position, and
        // that "Body:1" still takes the hash of source slot Body.
        Assert.Equal(new[] { 0x1234567800000002UL, 0x1234567800000001UL }, back.TocEntryHashes);
    }

    [Fact]
    public void HashRoot_SetsTocToTheGamePathHashOfEachSlot()
    {
        // With hash root <Root>/game, the slots hash as paths relative to that root, starting
        // chars/foo/.
        string dst = _s.WriteDual(Dir("game", "chars", "foo"));

        Assert.Equal(0, Run(null, "--hash-root", Path.Combine(_s.Root, "game"), dst).Code);
        var back = new MtlFileService().ReadFile(dst);
        Assert.Equal(TextureRefService.ComputeFnv1aLower("chars/foo/materials/body.jmtl"), back.TocEntryHashes[0]);
        Assert.Equal(TextureRefService.ComputeFnv1aLower("chars/foo/Materials/Head.jmtl"), back.TocEntryHashes[1]);
        // A hash root that does not contain the target file gives exit code 2.
        Assert.Equal(2, Run(null, "--hash-root", Dir("elsewhere"), dst).Code);
    }

    [Fact]
    public void Pipe_AnswersEachCommandAndSyncsFiles()
    {
        string target = _s.WriteDual(_s.CharDir);
        string tex = Path.Combine(_s.Root, "tex.tsv");
        TextureHashDb.BuildFromDirectory(_s.Root).SaveToFile(tex);
        string db = Path.Combine(_s.Root, "jmtl.tsv");
        File.WriteAllText(db, "00000000000000AA\tCharacters/X/Materials/A.jmtl\n");
        string report = Path.Combine(_s.Root, "report.tsv");
        // Each stdin line is either a command (TEXDB:, JMTLDB:, REPORT:, VERIFY:) or a file path
        // to sync, until DONE, and each gets one reply line after the initial READY. The texture
        // database built from Root has zero entries, and the one-line JMTL database gives
        // JMTLDB_OK:1. The missing nope.mtls gets ERR without ending the loop, and a TEXDB path
        // that does not exist gets TEXDB_NOTFOUND.
        string stdin = $"TEXDB:{tex}\nJMTLDB:{db}\nREPORT:{report}\nVERIFY:on\n{target}\n{Path.Combine(_s.Root, "nope.mtls")}\nTEXDB:{Path.Combine(_s.Root, "none")}\nDONE\n";

        var (code, output) = Run(stdin, "--pipe");
        Assert.Equal(0, code);
        Assert.Equal(new[] { "READY", "TEXDB_OK:0", "JMTLDB_OK:1", "REPORT_OK", "VERIFY_ON", "OK", "ERR", "TEXDB_NOTFOUND" },
            output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()));
        // Header, one TOC line per slot, and each texture ref that the (empty) texture DB does not know.
        Assert.Equal(5, File.ReadAllLines(report).Length);
    }

    [Fact]
    public void Dump_PrintsEveryMaterialAndPropertyAsJson()
    {
        string path = _s.WriteDual(Dir("dump"));
        var (code, output) = Run(null, "--dump", path);
        Assert.Equal(0, code);
        // The output must parse as one JSON array with an object per material holding name, shader
        // and props of {n, v}. A Hash value prints as a "0x" string of 16 hex digits, a Vec4 as a
        // four-element array and a Float as a number.
        using var json = JsonDocument.Parse(output);
        var body = json.RootElement[0];
        Assert.Equal("Body", body.GetProperty("name").GetString());
        Assert.Equal("yCh_standardPBR", body.GetProperty("shader").GetString());
        var props = body.GetProperty("props").EnumerateArray().ToDictionary(p => p.GetProperty("n").GetString()!, p => p.GetProperty("v"));
        Assert.Equal(1.5, props["exposure"].GetDouble());
        Assert.Equal("0x1111222233334444", props["g_mPixMsk@ref"].GetString());
        Assert.Equal(4, props["glow"].GetArrayLength());
    }
}
