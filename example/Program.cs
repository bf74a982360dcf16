// Plays the CS2 server's part for DradaRio on the host stand-in (stubs/CounterStrikeSharp.API):
// hands the plugin its config, loads it, plays a short scripted match through its handlers and
// unloads it.
using System.Text.Json;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Cvars;
using DradaRio;
using Microsoft.Extensions.Logging;

// Exit code 2 is a usage error, 1 a refused config, 0 a completed run.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: DradaRio.Example <DradaRio.json>");
    return 2;
}

var config = JsonSerializer.Deserialize<DradaRioConfig>(File.ReadAllText(args[0]))!;
using var loggers = LoggerFactory.Create(logging => logging.AddSimpleConsole(console => console.SingleLine = true));
var plugin = new DradaRioPlugin { Logger = loggers.CreateLogger("DradaRio") };
try
{
    // A refused config makes OnConfigParsed throw InvalidOperationException, so the run stops
    // before any server state is set.
    plugin.OnConfigParsed(config);
}
catch (InvalidOperationException error)
{
    Console.Error.WriteLine($"Config refused: {error.Message}");
    return 1;
}

// Set before Load: events carry the map name, the default journal folder lies under the game
// directory, and this hostname is what unloading puts back.
Server.MapName = "de_inferno";
Server.GameDirectory = Path.Combine(Path.GetTempPath(), "dradario-example", "game", "csgo");
ConVar.Hostname.StringValue = "DradaRio example server";
var terrorists = new[] { Player(76561198000000101, 2, "alpha"), Player(76561198000000102, 2, "bravo") };
var counterTerrorists = new[] { Player(76561198000000201, 3, "charlie"), Player(76561198000000202, 3, "delta") };
Console.WriteLine($"hostname before: {ConVar.Hostname.StringValue}");

// The wait below ends at the first console command, which only an active assignment with a load
// URL yields; otherwise it lasts the full three seconds.
plugin.Load(false);
// The first assignment poll starts at once; its world update renames the server.
RunWorldUpdatesFor(TimeSpan.FromSeconds(3), () => !Server.Commands.IsEmpty);
Console.WriteLine($"hostname during: {ConVar.Hostname.StringValue}");

foreach (var player in Server.Players)
    plugin.FireEvent(new EventPlayerConnectFull { Userid = player });
plugin.FireEvent(new EventRoundStart());
plugin.FireEvent(new EventPlayerHurt
{
    Attacker = terrorists[0], Userid = counterTerrorists[0], Weapon = "ak47", DmgHealth = 27, Health = 73, Hitgroup = 1
});
plugin.FireEvent(new EventPlayerBlind { Attacker = counterTerrorists[1], Userid = terrorists[1], BlindDuration = 2.4f });
plugin.FireEvent(new EventPlayerDeath { Attacker = terrorists[0], Userid = counterTerrorists[0], Weapon = "ak47", Headshot = true });
plugin.FireEvent(new EventBombPlanted { Userid = terrorists[1], Site = 0 });
plugin.FireEvent(new EventBombDefused { Userid = counterTerrorists[1], Site = 0 });
plugin.FireEvent(new EventRoundMvp { Userid = counterTerrorists[1], Reason = 3 });
plugin.FireEvent(new EventTeamScore { Teamid = 3, Score = 13 });
plugin.FireEvent(new EventTeamScore { Teamid = 2, Score = 9 });
plugin.FireEvent(new EventRoundEnd { Winner = 3, Reason = 8 });
plugin.FireEvent(new EventCsWinPanelMatch());
plugin.FireEvent(new EventPlayerDisconnect { Userid = terrorists[1], Reason = 1 });

// A blank setting means the data folder under the game directory; any other value is made absolute
// against the current directory.
var queueDirectory = string.IsNullOrWhiteSpace(config.QueueDirectory)
    ? Path.Combine(Server.GameDirectory, "addons", "counterstrikesharp", "data", "DradaRio")
    : Path.GetFullPath(config.QueueDirectory);
var journal = Path.Combine(queueDirectory, $"server-{config.ServerId}-events.jsonl");
// Waits up to five seconds for the journal to be empty or absent, that is, for the platform to
// have accepted every event fired above.
RunWorldUpdatesFor(TimeSpan.FromSeconds(5), () => !File.Exists(journal) || new FileInfo(journal).Length == 0);

plugin.Unload(false);
// Unload can queue world updates, such as the hostname restore, so this pass runs them before the
// last print.
Server.RunWorldUpdates();
Console.WriteLine($"hostname after: {ConVar.Hostname.StringValue}");
return 0;

static CCSPlayerController Player(ulong steamId, byte team, string name)
{
    var player = new CCSPlayerController { SteamID = steamId, TeamNum = team, PlayerName = name };
    player.PlayerPawn.Value!.AbsOrigin = new Vector(0, 0, 0);
    Server.Players.Add(player);
    return player;
}

static void RunWorldUpdatesFor(TimeSpan limit, Func<bool> done)
{
    // Runs at least one pass, then polls every 100 ms until done holds or the limit passes, and
    // makes a last pass for work queued during the final sleep.
    var deadline = DateTime.UtcNow + limit;
    do
    {
        Server.RunWorldUpdates();
        Thread.Sleep(100);
    } while (!done() && DateTime.UtcNow < deadline);
    Server.RunWorldUpdates();
}
