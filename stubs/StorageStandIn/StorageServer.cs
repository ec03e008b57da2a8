// STAND-IN: the release storage of the installer (an HTTP object store that cannot be had here).
// A small HTTP server on 127.0.0.1 over one folder: GET <prefix>/[public/]<bucket>/<file> returns
// the file (the query string, such as ?t=, is ignored); PUT <prefix>/<bucket>/<file> stores it when
// the request carries "Authorization: Bearer <service key>" with the key it was started with, and
// answers 401 otherwise (always, when it was given no key).
using System.Net;

namespace StorageStandIn;

public sealed class StorageServer : IDisposable
{
    private const string Prefix = "/storage/v1/object/";
    private readonly HttpListener _listener = new();
    private readonly string _root;
    private readonly string _serviceKey;

    public string BaseUrl { get; }

    public StorageServer(string root, string serviceKey, int port)
    {
        _root = Path.GetFullPath(root);
        _serviceKey = serviceKey;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        BaseUrl = $"http://127.0.0.1:{port}{Prefix.TrimEnd('/')}";
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    private void Handle(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (!path.StartsWith(Prefix)) { res.StatusCode = 404; return; }
            var rel = Uri.UnescapeDataString(path[Prefix.Length..]);
            if (rel.StartsWith("public/")) rel = rel["public/".Length..];
            var file = Path.GetFullPath(Path.Combine(_root, rel));
            if (!file.StartsWith(_root + Path.DirectorySeparatorChar)) { res.StatusCode = 400; return; }

            switch (ctx.Request.HttpMethod)
            {
                case "GET":
                    if (!File.Exists(file)) { res.StatusCode = 404; return; }
                    var bytes = File.ReadAllBytes(file);
                    res.ContentLength64 = bytes.Length;
                    res.OutputStream.Write(bytes);
                    return;
                case "PUT":
                    if (_serviceKey.Length == 0 || ctx.Request.Headers["Authorization"] != $"Bearer {_serviceKey}")
                    {
                        res.StatusCode = 401;
                        using (var w = new StreamWriter(res.OutputStream)) w.Write("{\"error\":\"invalid service key\"}");
                        return;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    using (var fs = File.Create(file)) ctx.Request.InputStream.CopyTo(fs);
                    res.StatusCode = 200;
                    return;
                default:
                    res.StatusCode = 405;
                    return;
            }
        }
        catch
        {
            res.StatusCode = 500;
        }
        finally
        {
            try { res.Close(); } catch { }
        }
    }

    public void Dispose()
    {
        try { _listener.Stop(); } catch { }
        _listener.Close();
    }
}
