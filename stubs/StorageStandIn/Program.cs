// STAND-IN entry point: serves a folder as the installer's release storage on 127.0.0.1.
// Usage: StorageStandIn <folder> [port=54380] [service key, or the CAKE_STORAGE_SERVICE_KEY variable]
namespace StorageStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        string root = args.Length > 0 ? args[0] : "storage";
        int port = args.Length > 1 ? int.Parse(args[1]) : 54380;
        string key = args.Length > 2 ? args[2] : Environment.GetEnvironmentVariable("CAKE_STORAGE_SERVICE_KEY") ?? "";
        Directory.CreateDirectory(root);
        using var server = new StorageServer(root, key, port);
        server.Start();
        Console.WriteLine($"Serving {Path.GetFullPath(root)} at {server.BaseUrl} (Ctrl+C to stop)");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
    }
}
