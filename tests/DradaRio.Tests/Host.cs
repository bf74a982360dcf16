using System.Text.Json;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Cvars;
using LivePlatform;

namespace DradaRio.Tests;

/// <summary>
/// Plays the host's part on the stand-ins: sets the server up, loads the plugin as CounterStrikeSharp
/// does, and reads what reached the platform.
/// </summary>
internal sealed class Host : IDisposable
{
    public const string Key = "0123456789abcdefghij";

    public Host()
    {
        Platform = new LivePlatformServer(0, Key, Folder);
        Server.MapName = "de_mirage";
        Server.GameDirectory = Folder;
        Server.Players.Clear();
        Server.Commands.Clear();
        Server.RunWorldUpdates();
        ConVar.Hostname.StringValue = "Original host";
    }

    /// <summary>
    /// The game directory and the platform's assignment folder.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("dradario-").FullName;

    public LivePlatformServer Platform { get; }

    public string JournalPath =>
        Path.Combine(Folder, "addons", "counterstrikesharp", "data", "DradaRio", "server-7-events.jsonl");

    public List<JsonElement> Received =>
        [.. Platform.Events.Select(kept => JsonDocument.Parse(kept.Body).RootElement)];

    public DradaRioConfig Config(int matchId = 5, bool autoAssignment = false) => new()
    {
        Enabled = true,
        ServerId = 7,
        MatchId = matchId,
        PluginKey = Key,
        AutoAssignment = autoAssignment,
        AssignmentPollSeconds = 5,
        ApiUrl = $"http://127.0.0.1:{Platform.Port}/api/live/events"
    };

    public static DradaRioPlugin Load(DradaRioConfig config)
    {
        var plugin = new DradaRioPlugin();
        plugin.OnConfigParsed(config);
        plugin.Load(false);
        return plugin;
    }

    public static CCSPlayerController Player(ulong steamId, byte team, float x = 0)
    {
        var player = new CCSPlayerController { SteamID = steamId, PlayerName = $"p{steamId}", TeamNum = team };
        player.PlayerPawn.Value!.AbsOrigin = new Vector(x, 0, 0);
        Server.Players.Add(player);
        return player;
    }

    /// <summary>
    /// Runs the queued world updates, as the game thread would, until the condition holds.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Server.RunWorldUpdates();
            if (condition())
                return;
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Waits until the journal is empty: every event published so far has been accepted.
    /// </summary>
    public void WaitUntilSent() => WaitFor(() => File.ReadAllText(JournalPath).Length == 0);

    public void Dispose()
    {
        Platform.Dispose();
        Directory.Delete(Folder, true);
    }
}
