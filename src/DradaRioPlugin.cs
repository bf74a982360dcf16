/*
 * Turns CS2 game events into LiveEvent records and hands them to an EventPublisher, tagging each
 * with the active match id, the round counter and the map name. AssignmentManager reports
 * assignments through the ApplyAssignment callback, which replaces the match id, the team rosters
 * and the map count. That shared match state is written under a lock, and the id is read with
 * Volatile. Round and score handlers map T/CT scores onto arena teams A and B, count map wins
 * toward a series, and flag players who neither act nor move for three rounds in a row.
 */
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes;
using Microsoft.Extensions.Logging;

namespace DradaRio;

[MinimumApiVersion(371)]
public sealed class DradaRioPlugin : BasePlugin, IPluginConfig<DradaRioConfig>
{
    public const string CurrentVersion = "0.5.1";

    private EventPublisher? _publisher;
    private AssignmentManager? _assignmentManager;
    private readonly object _matchStateLock = new();
    /// <summary>
    /// Starts as Config.MatchId in Load; ApplyAssignment sets it to the assigned id, or to 0 when
    /// there is no active assignment.
    /// </summary>
    private int _activeMatchId;
    /// <summary>
    /// SteamIDs of each arena team; ArenaTeamOnSide uses them to work out which team plays which
    /// side.
    /// </summary>
    private HashSet<ulong> _teamARoster = [];
    private HashSet<ulong> _teamBRoster = [];
    /// <summary>
    /// Series length, clamped to 1–5 by ApplyAssignment; OnMatchPanel derives the clinch threshold
    /// from it.
    /// </summary>
    private int _numMaps = 1;
    /// <summary>
    /// Counts round_start events and is reset only when ApplyAssignment sees a different match id,
    /// so it keeps counting across maps.
    /// </summary>
    private int _round;
    /// <summary>
    /// Scores per game side, fed by team_score events (team id 2 is T, 3 is CT).
    /// </summary>
    private int _terroristScore;
    private int _counterTerroristScore;
    /// <summary>
    /// Maps won by each arena team in the current series.
    /// </summary>
    private int _teamAMapScore;
    private int _teamBMapScore;
    /// <summary>
    /// Positions captured at round start, compared against current positions at round end to decide
    /// whether a player moved.
    /// </summary>
    private readonly Dictionary<ulong, (float X, float Y, float Z)> _roundStartPositions = [];
    private readonly HashSet<ulong> _roundActivity = [];
    /// <summary>
    /// Consecutive idle rounds per SteamID; entries go back to 0 on activity and are not removed.
    /// </summary>
    private readonly Dictionary<ulong, int> _inactiveRounds = [];

    public DradaRioConfig Config { get; set; } = new();

    public override string ModuleName => "DradaRio";
    public override string ModuleVersion => CurrentVersion;
    public override string ModuleAuthor => "Brilalin";
    public override string ModuleDescription => "Signed CS2 live events for live.example";

    public void OnConfigParsed(DradaRioConfig config)
    {
        // This check runs even when Enabled is false, so a malformed ApiUrl always fails config
        // parsing.
        if (!Uri.TryCreate(config.ApiUrl, UriKind.Absolute, out var apiUri) || apiUri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("DradaRio ApiUrl must be an absolute HTTP(S) URL.");
        if (config.Enabled && (config.ServerId < 1 || config.PluginKey.Length < 20))
            throw new InvalidOperationException("Enabled DradaRio configuration requires ServerId and PluginKey.");
        // Clamps the poll interval to 5–300 seconds, e.g. 1 becomes 5.
        config.AssignmentPollSeconds = Math.Clamp(config.AssignmentPollSeconds, 5, 300);
        Config = config;
    }

    public override void Load(bool hotReload)
    {
        RegisterGameEvents();
        // The publisher's queue directory sits under the CounterStrikeSharp data folder inside the
        // game directory.
        var queuePath = Path.Combine(Server.GameDirectory, "addons", "counterstrikesharp", "data", "DradaRio");
        _publisher = new EventPublisher(Config, Logger, queuePath);
        _activeMatchId = Config.MatchId;
        // AssignmentManager reports assignments back through ApplyAssignment.
        _assignmentManager = new AssignmentManager(Config, Logger, ApplyAssignment);
        // The literal 12 matches the number of handlers registered in RegisterGameEvents.
        Logger.LogInformation(
            "DradaRio loaded. Enabled={Enabled}, ServerId={ServerId}, automatic assignment={AutoAssignment}, explicit game events={EventCount}",
            Config.Enabled,
            Config.ServerId,
            Config.AutoAssignment,
            12);
    }

    private void RegisterGameEvents()
    {
        RegisterEventHandler<EventRoundStart>(OnRoundStart);
        RegisterEventHandler<EventRoundEnd>(OnRoundEnd);
        RegisterEventHandler<EventTeamScore>(OnTeamScore);
        RegisterEventHandler<EventCsWinPanelMatch>(OnMatchPanel);
        RegisterEventHandler<EventPlayerDeath>(OnPlayerDeath);
        RegisterEventHandler<EventPlayerHurt>(OnPlayerHurt);
        RegisterEventHandler<EventRoundMvp>(OnRoundMvp);
        RegisterEventHandler<EventBombPlanted>(OnBombPlanted);
        RegisterEventHandler<EventBombDefused>(OnBombDefused);
        RegisterEventHandler<EventPlayerConnectFull>(OnPlayerConnect);
        RegisterEventHandler<EventPlayerDisconnect>(OnPlayerDisconnect);
        RegisterEventHandler<EventPlayerBlind>(OnPlayerBlind);
    }

    public override void Unload(bool hotReload)
    {
        // Blocks until each async dispose completes: the assignment manager first, then the
        // publisher.
        _assignmentManager?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _publisher?.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public HookResult OnRoundStart(EventRoundStart? @event, GameEventInfo info)
    {
        // Starts a new round: bumps the counter and clears the previous round's activity and start
        // positions.
        _round++;
        _roundActivity.Clear();
        _roundStartPositions.Clear();
        // Only real players are recorded. Bots, HLTV and SteamID 0 are excluded. A player with no
        // pawn origin gets no start position, which DetectPossibleAfk then treats as not having
        // moved.
        foreach (var player in Utilities.GetPlayers().Where(IsTrackablePlayer))
        {
            var position = player.PlayerPawn.Value?.AbsOrigin;
            if (position is not null)
                _roundStartPositions[player.SteamID] = (position.X, position.Y, position.Z);
        }

        Publish("round_started");
        return HookResult.Continue;
    }

    public HookResult OnRoundEnd(EventRoundEnd? @event, GameEventInfo info)
    {
        // The AFK check runs first, so any afk_detected events for this round are published before
        // round_finished.
        DetectPossibleAfk();
        var (teamAScore, teamBScore) = ArenaScores();
        Publish(
            "round_finished",
            new Dictionary<string, object?>
            {
                ["winner"] = @event?.Winner,
                ["reason"] = @event?.Reason,
                ["team_a_score"] = teamAScore,
                ["team_b_score"] = teamBScore
            });
        return HookResult.Continue;
    }

    public HookResult OnTeamScore(EventTeamScore? @event, GameEventInfo info)
    {
        // Team ids other than 2 and 3, or a null event, leave both scores unchanged.
        if (@event?.Teamid == 2)
            _terroristScore = @event.Score;
        if (@event?.Teamid == 3)
            _counterTerroristScore = @event.Score;
        return HookResult.Continue;
    }

    public HookResult OnMatchPanel(EventCsWinPanelMatch? @event, GameEventInfo info)
    {
        var (teamAScore, teamBScore) = ArenaScores();
        // A tied map publishes nothing and also skips the score reset below.
        if (teamAScore == teamBScore)
            return HookResult.Continue;

        if (teamAScore > teamBScore) _teamAMapScore++;
        else _teamBMapScore++;

        Publish("map_finished", new Dictionary<string, object?>
        {
            ["team_a_score"] = teamAScore, ["team_b_score"] = teamBScore,
            ["team_a_series_score"] = _teamAMapScore, ["team_b_series_score"] = _teamBMapScore
        });

        // A majority of the series clinches it. For example, 3 maps gives 3/2+1 = 2, 5 maps gives
        // 3, and 1 map gives 1.
        var clinchThreshold = Math.Max(1, _numMaps / 2 + 1);
        if (_teamAMapScore >= clinchThreshold || _teamBMapScore >= clinchThreshold)
        {
            Publish("match_finished", new Dictionary<string, object?>
            {
                ["team_a_score"] = _teamAMapScore, ["team_b_score"] = _teamBMapScore
            });
        }

        // Side scores restart for the next map; the round counter and series scores carry on.
        _terroristScore = 0;
        _counterTerroristScore = 0;
        return HookResult.Continue;
    }

    public HookResult OnPlayerDeath(EventPlayerDeath? @event, GameEventInfo info)
    {
        // PlayerData yields null name, null SteamID and team 0 for a missing or invalid
        // controller, so those fields are published as null.
        var killer = PlayerData(@event?.Attacker);
        var victim = PlayerData(@event?.Userid);
        var assister = PlayerData(@event?.Assister);
        // Both the killer and the victim count as active this round.
        MarkActivity(@event?.Attacker);
        MarkActivity(@event?.Userid);
        Publish(
            "player_death",
            new Dictionary<string, object?>
            {
                ["killer"] = killer.Name,
                ["killer_steam_id"] = killer.SteamId,
                ["killer_team"] = killer.Team,
                ["victim"] = victim.Name,
                ["victim_steam_id"] = victim.SteamId,
                ["victim_team"] = victim.Team,
                ["assister"] = assister.Name,
                ["assister_steam_id"] = assister.SteamId,
                ["weapon"] = @event?.Weapon,
                ["headshot"] = @event?.Headshot,
                ["teamkill"] =
                    killer.SteamId is not null &&
                    victim.SteamId is not null &&
                    killer.SteamId != victim.SteamId &&
                    killer.Team > 1 &&
                    killer.Team == victim.Team
            });
        return HookResult.Continue;
    }

    public HookResult OnPlayerHurt(EventPlayerHurt? @event, GameEventInfo info)
    {
        var attacker = PlayerData(@event?.Attacker);
        var victim = PlayerData(@event?.Userid);
        // Dealing damage and taking damage both count as round activity.
        MarkActivity(@event?.Attacker);
        MarkActivity(@event?.Userid);
        Publish(
            "player_hurt",
            new Dictionary<string, object?>
            {
                ["attacker"] = attacker.Name,
                ["attacker_steam_id"] = attacker.SteamId,
                ["attacker_team"] = attacker.Team,
                ["victim"] = victim.Name,
                ["victim_steam_id"] = victim.SteamId,
                ["victim_team"] = victim.Team,
                ["weapon"] = @event?.Weapon,
                ["damage"] = @event?.DmgHealth,
                ["health_remaining"] = @event?.Health,
                ["hitgroup"] = @event?.Hitgroup,
                ["friendly_fire"] =
                    attacker.SteamId is not null &&
                    victim.SteamId is not null &&
                    attacker.SteamId != victim.SteamId &&
                    attacker.Team > 1 &&
                    attacker.Team == victim.Team
            });
        return HookResult.Continue;
    }

    public HookResult OnRoundMvp(EventRoundMvp? @event, GameEventInfo info)
    {
        // Being MVP does not mark activity.
        var player = PlayerData(@event?.Userid);
        Publish(
            "round_mvp",
            new Dictionary<string, object?>
            {
                ["player"] = player.Name,
                ["steam_id"] = player.SteamId,
                ["reason"] = @event?.Reason
            });
        return HookResult.Continue;
    }

    public HookResult OnBombPlanted(EventBombPlanted? @event, GameEventInfo info)
    {
        var player = PlayerData(@event?.Userid);
        MarkActivity(@event?.Userid);
        Publish(
            "bomb_planted",
            new Dictionary<string, object?>
            {
                ["player"] = player.Name,
                ["steam_id"] = player.SteamId,
                ["site"] = @event?.Site
            });
        return HookResult.Continue;
    }

    public HookResult OnBombDefused(EventBombDefused? @event, GameEventInfo info)
    {
        var player = PlayerData(@event?.Userid);
        MarkActivity(@event?.Userid);
        Publish(
            "bomb_defused",
            new Dictionary<string, object?>
            {
                ["player"] = player.Name,
                ["steam_id"] = player.SteamId,
                ["site"] = @event?.Site
            });
        return HookResult.Continue;
    }

    public HookResult OnPlayerConnect(EventPlayerConnectFull? @event, GameEventInfo info)
    {
        var player = PlayerData(@event?.Userid);
        Publish(
            "player_connected",
            new Dictionary<string, object?>
            {
                ["player"] = player.Name,
                ["player_steam_id"] = player.SteamId,
                ["player_team"] = player.Team
            });
        return HookResult.Continue;
    }

    public HookResult OnPlayerDisconnect(EventPlayerDisconnect? @event, GameEventInfo info)
    {
        var player = PlayerData(@event?.Userid);
        Publish(
            "player_disconnected",
            new Dictionary<string, object?>
            {
                ["player"] = player.Name,
                ["player_steam_id"] = player.SteamId,
                ["player_team"] = player.Team,
                ["reason"] = @event?.Reason
            });
        return HookResult.Continue;
    }

    public HookResult OnPlayerBlind(EventPlayerBlind? @event, GameEventInfo info)
    {
        var attacker = PlayerData(@event?.Attacker);
        var victim = PlayerData(@event?.Userid);
        // Only the flasher counts as active; being blinded does not.
        MarkActivity(@event?.Attacker);
        Publish(
            "player_blind",
            new Dictionary<string, object?>
            {
                ["attacker"] = attacker.Name,
                ["attacker_steam_id"] = attacker.SteamId,
                ["attacker_team"] = attacker.Team,
                ["victim"] = victim.Name,
                ["victim_steam_id"] = victim.SteamId,
                ["victim_team"] = victim.Team,
                ["blind_duration"] = @event?.BlindDuration,
                ["team_flash"] =
                    attacker.SteamId is not null && victim.SteamId is not null &&
                    attacker.SteamId != victim.SteamId && attacker.Team > 1 &&
                    attacker.Team == victim.Team
            });
        return HookResult.Continue;
    }

    private void Publish(string eventName, Dictionary<string, object?>? data = null)
    {
        // The match id is read with Volatile.Read because ApplyAssignment swaps it with
        // Interlocked. Null data is sent as an empty dictionary.
        _publisher?.Publish(new LiveEvent(
            eventName, Volatile.Read(ref _activeMatchId), _round, Server.MapName,
            data ?? []));
    }

    private void ApplyAssignment(AssignmentResponse? assignment)
    {
        // A null or inactive assignment maps to match id 0.
        var matchId = assignment?.Active == true ? assignment.MatchId : 0;
        lock (_matchStateLock)
        {
            // Round and score counters reset only when the match id actually changes. Rosters and
            // the map count are refreshed on every call.
            if (matchId != _activeMatchId)
            {
                _round = 0;
                _terroristScore = 0;
                _counterTerroristScore = 0;
                _teamAMapScore = 0;
                _teamBMapScore = 0;
            }

            _teamARoster = ParseRoster(assignment?.TeamASteamIds);
            _teamBRoster = ParseRoster(assignment?.TeamBSteamIds);
            // A missing NumMaps defaults to 1; other values are clamped to 1–5.
            _numMaps = Math.Clamp(assignment?.NumMaps ?? 1, 1, 5);
            // The new id becomes visible last, after the rosters and the map count are in place.
            Interlocked.Exchange(ref _activeMatchId, matchId);
        }
    }

    private (int TeamA, int TeamB) ArenaScores()
    {
        // Works out which arena team is on the T side (2) and orders the side scores as team A,
        // team B.
        var tSide = ArenaTeamOnSide(2);
        if (tSide == 'a') return (_terroristScore, _counterTerroristScore);
        if (tSide == 'b') return (_counterTerroristScore, _terroristScore);
        // When the side's team is undecided, scores fall back to T first, CT second.
        return (_terroristScore, _counterTerroristScore);
    }

    private char ArenaTeamOnSide(int side)
    {
        var teamA = 0;
        var teamB = 0;
        // Counts the trackable players on the given side who appear in each roster; a SteamID
        // listed in both rosters counts for both.
        foreach (var player in Utilities.GetPlayers().Where(IsTrackablePlayer).Where(player => player.TeamNum == side))
        {
            if (_teamARoster.Contains(player.SteamID))
                teamA++;
            if (_teamBRoster.Contains(player.SteamID))
                teamB++;
        }

        // For example, 3 roster-A players against 2 roster-B players gives 'a'. Any tie, including
        // 0–0 with empty rosters, gives '?'.
        return teamA == teamB ? '?' : teamA > teamB ? 'a' : 'b';
    }

    /// <summary>
    /// Entries that fail to parse, or parse to 0, are dropped and duplicates collapse. A null list
    /// gives an empty set.
    /// </summary>
    private static HashSet<ulong> ParseRoster(IEnumerable<string>? values) =>
        values?.Select(value => ulong.TryParse(value, out var steamId) ? steamId : 0UL)
            .Where(value => value != 0UL)
            .ToHashSet() ?? new HashSet<ulong>();

    private void MarkActivity(CCSPlayerController? player)
    {
        // Controllers that are null, invalid or have SteamID 0 are ignored.
        if (player is { IsValid: true, SteamID: > 0UL })
            _roundActivity.Add(player.SteamID);
    }

    private void DetectPossibleAfk()
    {
        foreach (var player in Utilities.GetPlayers().Where(IsTrackablePlayer))
        {
            var steamId = player.SteamID;
            var current = player.PlayerPawn.Value?.AbsOrigin;
            // A player has moved if they are at least 32 units from their start position. For
            // example, start (0,0,0) and now (20,20,10) gives sqrt(900) = 30, so not moved. A
            // missing pawn or start position also counts as not moved.
            var moved = current is not null && _roundStartPositions.TryGetValue(steamId, out var start) &&
                        Math.Sqrt(Math.Pow(current.X - start.X, 2) + Math.Pow(current.Y - start.Y, 2) +
                                  Math.Pow(current.Z - start.Z, 2)) >= 32;

            // Any activity or movement resets the idle streak.
            if (_roundActivity.Contains(steamId) || moved)
            {
                _inactiveRounds[steamId] = 0;
                continue;
            }

            // The third straight idle round triggers afk_detected. Every further idle round
            // publishes again, with rounds = 4, 5 and so on.
            var inactive = _inactiveRounds.GetValueOrDefault(steamId) + 1;
            _inactiveRounds[steamId] = inactive;
            if (inactive >= 3)
            {
                var identity = PlayerData(player);
                Publish("afk_detected", new Dictionary<string, object?>
                {
                    ["player"] = identity.Name,
                    ["player_steam_id"] = identity.SteamId,
                    ["player_team"] = identity.Team,
                    ["rounds"] = inactive
                });
            }
        }
    }

    private static bool IsTrackablePlayer(CCSPlayerController player) =>
        player.IsValid && !player.IsBot && !player.IsHLTV && player.SteamID != 0UL;

    private static (string? Name, string? SteamId, int Team) PlayerData(CCSPlayerController? player)
    {
        // The SteamID is published as a decimal string; an invalid controller yields (null, null,
        // 0).
        return player is { IsValid: true }
            ? (player.PlayerName, player.SteamID.ToString(), player.TeamNum)
            : (null, null, 0);
    }
}
