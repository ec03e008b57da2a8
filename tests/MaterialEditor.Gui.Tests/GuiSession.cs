using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using Xunit;

namespace MaterialEditor.Gui.Tests;

/// <summary>The editor's App on Avalonia's headless platform, for the tests that need windows or storage items.</summary>
public sealed class GuiSession : IDisposable
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private readonly HeadlessUnitTestSession _session;
    private Window? _host;

    /// <summary>The shader database is read from and saved to the current folder: a temporary one here.</summary>
    public string WorkDir { get; } = Directory.CreateTempSubdirectory("editor").FullName;

    public GuiSession()
    {
        Directory.SetCurrentDirectory(WorkDir);
        _session = HeadlessUnitTestSession.StartNew(typeof(GuiSession));
    }

    public Task<T> Run<T>(Func<Task<T>> job) => _session.Dispatch(job, CancellationToken.None);

    public Task Run(Func<Task> job) => _session.Dispatch(async () => { await job(); return true; }, CancellationToken.None);

    /// <summary>A picker's answer for a local path, as the window's storage provider gives it.</summary>
    public async Task<IStorageFile?> File(string path)
    {
        _host ??= new Window();
        return await _host.StorageProvider.TryGetFileFromPathAsync(path);
    }

    public void Dispose()
    {
        _session.Dispose();
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(WorkDir, true);
    }
}

[CollectionDefinition("Gui", DisableParallelization = true)]
public class GuiCollection : ICollectionFixture<GuiSession> { }

