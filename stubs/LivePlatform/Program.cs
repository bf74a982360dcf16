// Stand-in for the live platform's HTTP API: starts LivePlatformServer until Ctrl+C.
using LivePlatform;

if (args.Length != 3 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: LivePlatform <port> <plugin key> <assignment folder>");
    return 2;
}

Directory.CreateDirectory(args[2]);
using var server = new LivePlatformServer(port, args[1], args[2]);
Console.WriteLine($"Live platform stand-in on http://127.0.0.1:{server.Port}/api/live/events, assignments from {Path.GetFullPath(args[2])}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
