/*
 * Starts one StorageServer for the whole Storage collection, serving Root/files. A file in Bucket
 * (Root/files/releases) is therefore served under the bucket name "releases". The CAKE_STORAGE_URL
 * and XDG_CONFIG_HOME variables it sets stay for the rest of the process. Dispose stops the server
 * and deletes the whole temporary tree.
 */
using System.Net;
using System.Net.Sockets;
using StorageStandIn;
using Xunit;

namespace CakeHookInstaller.Tests;

/// <summary>
/// The storage stand-in on a free loopback port, with the installer's settings pointed at it and its
/// state file under a temporary XDG_CONFIG_HOME.
/// </summary>
public sealed class StorageFixture : IDisposable
{
    public const string ServiceKey = "test-service-key";
    public string Root { get; } = Directory.CreateTempSubdirectory("storage").FullName;
    public string Bucket => Directory.CreateDirectory(Path.Combine(Root, "files", "releases")).FullName;
    private readonly StorageServer _server;

    public StorageFixture()
    {
        // Port 0 lets the operating system choose a free loopback port. The probe is stopped so
        // the server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new StorageServer(Path.Combine(Root, "files"), ServiceKey, port);
        _server.Start();
        Environment.SetEnvironmentVariable("CAKE_STORAGE_URL", _server.BaseUrl);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
    }

    public void Put(string name, string text) => File.WriteAllText(Path.Combine(Bucket, name), text);

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("Storage", DisableParallelization = true)]
public class StorageCollection : ICollectionFixture<StorageFixture> { }
