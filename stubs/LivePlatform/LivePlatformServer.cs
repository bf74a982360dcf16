// Stand-in for the live platform's HTTP API, which can't be had here: it checks and keeps the
// signed events that the plugin posts and serves assignments from JSON files in a folder.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LivePlatform;

public sealed record KeptEvent(string EventId, string ServerId, string Body);

public sealed partial class LivePlatformServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _key;
    private readonly string _assignmentDirectory;
    private readonly ConcurrentDictionary<string, KeptEvent> _byId = new();
    private readonly ConcurrentQueue<KeptEvent> _events = new();

    /// <summary>
    /// Listens on loopback at the port, or at a free one when it is 0.
    /// </summary>
    public LivePlatformServer(int port, string key, string assignmentDirectory)
    {
        if (port == 0)
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        Port = port;
        _key = key;
        _assignmentDirectory = assignmentDirectory;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }

    /// <summary>
    /// The accepted events, once each, in the order they arrived.
    /// </summary>
    public IReadOnlyList<KeptEvent> Events => [.. _events];

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }

            using var response = context.Response;
            var (status, body) = Handle(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(bytes);
        }
    }

    private (int Status, string Body) Handle(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "POST" && path == "/api/live/events")
            return Receive(request);

        var assignment = AssignmentPath().Match(path);
        if (request.HttpMethod == "GET" && assignment.Success)
        {
            if (request.Headers["x-brilalin-key"] != _key)
                return (401, """{"error":"unauthorized"}""");
            var file = Path.Combine(_assignmentDirectory, assignment.Groups[1].Value + ".json");
            return (200, File.Exists(file) ? File.ReadAllText(file) : """{"active":false}""");
        }

        return (404, """{"error":"not found"}""");
    }

    private (int Status, string Body) Receive(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var body = reader.ReadToEnd();
        var serverId = request.Headers["x-brilalin-server-id"];
        var timestamp = request.Headers["x-brilalin-timestamp"];
        var eventId = request.Headers["x-brilalin-event-id"];
        var signature = request.Headers["x-brilalin-signature"];
        if (serverId is null || timestamp is null || eventId is null || signature is null)
            return (401, """{"error":"missing header"}""");

        var expected = "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(_key), Encoding.UTF8.GetBytes($"{timestamp}.{eventId}.{body}")));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(signature)))
            return (401, """{"error":"bad signature"}""");

        var kept = new KeptEvent(eventId, serverId, body);
        if (_byId.TryAdd(eventId, kept))
        {
            _events.Enqueue(kept);
            Console.WriteLine($"{eventId} server {serverId} {body}");
        }

        return (200, """{"ok":true}""");
    }

    [GeneratedRegex("^/api/live/servers/([0-9]+)/assignment$")]
    private static partial Regex AssignmentPath();

    public void Dispose() => _listener.Close();
}
