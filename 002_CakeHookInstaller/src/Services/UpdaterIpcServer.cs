/*
 * Runs a named pipe server, limited to the current user, that reads JSON requests one line at a
 * time and writes one JSON line back for each. Start launches a background accept loop that opens
 * a fresh server instance for each connection and hands the client to its own handler, so several
 * clients can be served at once. Each line is parsed into IpcRequest, routed by its lowercased
 * cmd, and answered with a serialized IpcResponse. "check_view_update" fetches the per-game
 * manifest through SupabaseService, while "begin_view_update" and "shutdown" only raise events for
 * the host to act on. Stop or Dispose cancels the shared token, which ends the accept loop and
 * every client read loop.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CakeHookInstaller.Models;

namespace CakeHookInstaller.Services;

public class UpdaterIpcServer : IDisposable
{
    /// <summary>
    /// The probe in IsServerRunning and the listener both use this name, so clients must connect
    /// with exactly this string.
    /// </summary>
    public const string PIPE_NAME = "CakeUpdater_v1";

    /// <summary>
    /// A single token is shared by the accept loop and all client handlers, so one cancel ends them
    /// all.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Task? _acceptLoop;
    private bool _disposed;

    public delegate void BeginUpdateRequestedHandler(BeginUpdateRequest request);

    public event BeginUpdateRequestedHandler? BeginUpdateRequested;
    public event Action? ShutdownRequested;

    public bool IsRunning => _acceptLoop != null && !_acceptLoop.IsCompleted;

    public void Start()
    {
        // A second call does nothing, even after the loop has ended, so a stopped instance does
        // not listen again.
        if (_acceptLoop != null) return;
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        if (_disposed) return;
        try { _cts.Cancel(); } catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        Stop();
        // The flag is set after Stop so that Stop still cancels instead of returning early.
        _disposed = true;
        try { _cts.Dispose(); } catch { }
    }

    // Probe so a caller can ask "is someone already listening on
    // this pipe?" before starting a fresh listener.
    public static bool IsServerRunning(int timeoutMs = 200)
    {
        try
        {
            using var probe = new NamedPipeClientStream(
                ".", PIPE_NAME, PipeDirection.InOut, PipeOptions.CurrentUserOnly);

            // Throws if no server accepts within timeoutMs, and the catch turns that into false.
            probe.Connect(timeoutMs);

            return probe.IsConnected;
        }
        catch
        {
            return false;
        }
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // MaxAllowedServerInstances lets this loop create a new instance while earlier
                // ones are still serving clients.
                server = new NamedPipeServerStream(
                    PIPE_NAME,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                // The handler is not awaited, so the loop goes straight on to create the next
                // instance. The handler owns the stream and disposes it.
                _ = HandleClientAsync(server, ct);
            }
            catch (OperationCanceledException)
            {
                server?.Dispose();
                break;
            }
            catch
            {
                server?.Dispose();
                // Other failures wait 500 ms before retrying so a persistent error does not spin
                // the loop. A cancel during the delay ends the loop.
                try { await Task.Delay(500, ct); } catch { break; }
                server = null;
            }
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        using var _ = server;

        try
        {
            // The stream itself is closed only by the using declaration above, when the handler
            // exits.
            var reader = new StreamReader(server, Encoding.UTF8, false, 4096, leaveOpen: true);
            // UTF8Encoding(false) keeps a byte-order mark off the first reply. AutoFlush sends
            // each reply line as soon as it is written.
            var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, leaveOpen: true)
            {
                AutoFlush = true
            };

            while (!ct.IsCancellationRequested && server.IsConnected)
            {
                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                // A null line means the client closed its end of the pipe.
                if (line == null) break;
                line = line.Trim();
                // Blank lines get no reply, so a client must not wait for an answer to one.
                if (line.Length == 0) continue;

                string responseJson;
                try
                {
                    // An exception from a handler becomes an error response, and the connection
                    // stays open.
                    responseJson = await DispatchAsync(line, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    responseJson = JsonSerializer.Serialize(new IpcResponse
                    {
                        Ok = false,
                        Error = "Server error: " + ex.Message
                    });
                }

                await writer.WriteLineAsync(responseJson).ConfigureAwait(false);
            }
        }
        catch
        {
            // Client disconnected mid-request - normal case.
        }
    }

    private async Task<string> DispatchAsync(string requestJson, CancellationToken ct)
    {
        IpcRequest? req;
        try
        {
            req = JsonSerializer.Deserialize<IpcRequest>(requestJson);
        }
        catch
        {
            return JsonSerializer.Serialize(new IpcResponse
            {
                Ok = false,
                Error = "Invalid JSON"
            });
        }

        // Covers the JSON literal null as well as a missing or empty cmd, for example {"cmd":""}.
        if (req == null || string.IsNullOrEmpty(req.Cmd))
        {
            return JsonSerializer.Serialize(new IpcResponse
            {
                Ok = false,
                Error = "Missing cmd"
            });
        }

        // Matching ignores surrounding spaces and case, so " PING " is treated as "ping".
        var cmd = req.Cmd.Trim().ToLowerInvariant();
        switch (cmd)
        {
            case "ping":
                return JsonSerializer.Serialize(new IpcResponse { Ok = true, Cmd = "pong" });

            case "check_view_update":
                return await HandleCheckViewUpdateAsync(req, ct);

            case "begin_view_update":
                return HandleBeginViewUpdate(req);

            case "shutdown":
                // Subscribers run on this pipe thread before the reply is written.
                ShutdownRequested?.Invoke();
                return JsonSerializer.Serialize(new IpcResponse { Ok = true, Cmd = "shutdown" });

            default:
                return JsonSerializer.Serialize(new IpcResponse
                {
                    Ok = false,
                    Error = "Unknown cmd: " + cmd
                });
        }
    }

    // -- Handlers ------------------------------------------------------

    private async Task<string> HandleCheckViewUpdateAsync(IpcRequest req, CancellationToken ct)
    {
        // A missing or unrecognised target falls back to 2K25 through FromTag.
        var target = GameTargetExtensions.FromTag(req.Target);
        var current = (req.Current ?? "0.0.0").Trim();

        // Each request gets its own short-lived service, so no state is shared between requests.
        using var supabase = new SupabaseService();
        var info = await supabase.FetchCakeViewVersionAsync(target);

        // An unreachable or unreadable manifest is reported as ok with available false, not as an
        // error.
        if (info == null)
        {
            return JsonSerializer.Serialize(new IpcResponse
            {
                Ok = true,
                Available = false,
                Target = target.ToTag()
            });
        }

        // If the request had no current version, "0.0.0" is used, so any manifest that IsNewerThan
        // reports as newer shows as available.
        return JsonSerializer.Serialize(new IpcResponse
        {
            Ok = true,
            Available = info.IsNewerThan(current),
            Latest = info.Version,
            Changelog = info.Changelog,
            Size = 0,
            Target = target.ToTag(),
            ReleaseDate = info.ReleaseDate
        });
    }

    private string HandleBeginViewUpdate(IpcRequest req)
    {
        var target = GameTargetExtensions.FromTag(req.Target);

        // If the caller didn't tell us where the view is installed,
        // look up the remembered install dir for this target.
        if (string.IsNullOrEmpty(req.InstallDir))
        {
            // Saved state is loaded only when the request left install_dir empty.
            var state = InstallerStateService.Load();
            req.InstallDir = target == GameTarget.WWE2K26
                ? state.CakeView26InstallDir
                : state.CakeView25InstallDir;
        }

        if (string.IsNullOrEmpty(req.InstallDir))
        {
            return JsonSerializer.Serialize(new IpcResponse
            {
                Ok = false,
                Error = "No install_dir specified and no remembered install dir"
            });
        }

        var handle = new BeginUpdateRequest
        {
            Target = target,
            CurrentVersion = req.Current ?? "0.0.0",
            InstallDir = req.InstallDir,
            CakeViewPid = req.ViewPid
        };

        // Subscribers run synchronously, so the "started" reply is sent only after they return.
        BeginUpdateRequested?.Invoke(handle);

        return JsonSerializer.Serialize(new IpcResponse { Ok = true, Started = true });
    }
}

/// <summary>
/// Property names follow the snake_case wire format that clients send.
/// </summary>
public class IpcRequest
{
    [JsonPropertyName("cmd")] public string? Cmd { get; set; }
    [JsonPropertyName("current")] public string? Current { get; set; }
    [JsonPropertyName("target")] public string? Target { get; set; }
    [JsonPropertyName("install_dir")] public string? InstallDir { get; set; }
    /// <summary>
    /// Defaults to 0 when the request omits view_pid.
    /// </summary>
    [JsonPropertyName("view_pid")] public int ViewPid { get; set; }
}

public class IpcResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("cmd")] public string? Cmd { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }

    /// <summary>
    /// These nullable fields are only filled in by some commands. With the default serializer
    /// options, unset fields are still written out as null.
    /// </summary>
    [JsonPropertyName("available")] public bool? Available { get; set; }
    [JsonPropertyName("latest")] public string? Latest { get; set; }
    [JsonPropertyName("changelog")] public string? Changelog { get; set; }
    [JsonPropertyName("size")] public long? Size { get; set; }
    [JsonPropertyName("target")] public string? Target { get; set; }
    [JsonPropertyName("release_date")] public string? ReleaseDate { get; set; }
    [JsonPropertyName("started")] public bool? Started { get; set; }
}

/// <summary>
/// This is the payload raised through BeginUpdateRequested, and its InstallDir is non-empty by the
/// time it is raised.
/// </summary>
public class BeginUpdateRequest
{
    public GameTarget Target { get; set; }
    public string CurrentVersion { get; set; } = "";
    public string InstallDir { get; set; } = "";
    public int CakeViewPid { get; set; }
}
