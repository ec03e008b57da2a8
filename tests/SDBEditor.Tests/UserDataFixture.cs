/*
 * Gives the SDBEditor test collection one temporary root and points the process-wide
 * XDG_CONFIG_HOME at its config folder, so the editor's user data, including
 * config/SDBEditor/user_sharelists.json, is written there. The collection runs without parallelism
 * because this variable and those files are shared by the whole process.
 */
using Xunit;

namespace SDBEditor.Tests;

/// <summary>The editor's user data (sharelist keys, glyph mapping) under a temporary XDG_CONFIG_HOME.</summary>
public sealed class UserDataFixture : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("sdbeditor").FullName;

    public UserDataFixture() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);

    public string UserDataFile => Path.Combine(Root, "config", "SDBEditor", "user_sharelists.json");

    public void Dispose() => Directory.Delete(Root, true);
}

[CollectionDefinition("UserData", DisableParallelization = true)]
public class UserDataCollection : ICollectionFixture<UserDataFixture> { }
