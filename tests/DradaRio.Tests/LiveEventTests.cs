/*
 * Drives the plugin through FireEvent and checks what the platform server accepted: event names
 * and fields, same-team flags, scores mapped through assignment rosters, inactivity reports, and
 * the journal that holds events while the platform is down. Tests that expect delivery wait with
 * WaitUntilSent until the journal is empty. They then unload before reading the accepted bodies in
 * arrival order.
 */
using System.Text.Json;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using LivePlatform;

namespace DradaRio.Tests;

public sealed class LiveEventTests
{
    [Fact]
    public void GameEventsArriveSignedWithTheirFieldsAndTeamFlags()
    {
        using var host = new Host();
        // a1 and a2 share team 2 and b1 is on team 3, so hurting and killing between a1 and a2 are
        // the same-team cases.
        var a1 = Host.Player(101, 2);
        var a2 = Host.Player(102, 2);
        var b1 = Host.Player(201, 3);
        var plugin = Host.Load(host.Config());

        plugin.FireEvent(new EventPlayerConnectFull { Userid = b1 });
        plugin.FireEvent(new EventRoundStart());
        plugin.FireEvent(new EventPlayerHurt { Attacker = a1, Userid = a2, Weapon = "ak47", DmgHealth = 27, Health = 73, Hitgroup = 2 });
        plugin.FireEvent(new EventPlayerBlind { Attacker = b1, Userid = a1, BlindDuration = 2.5f });
        plugin.FireEvent(new EventPlayerDeath { Attacker = a1, Userid = a2, Weapon = "ak47", Headshot = true });
        plugin.FireEvent(new EventPlayerDeath { Attacker = a1, Userid = b1, Assister = a2, Weapon = "ak47" });
        plugin.FireEvent(new EventBombPlanted { Userid = a1, Site = 1 });
        plugin.FireEvent(new EventBombDefused { Userid = b1, Site = 1 });
        // Twelve events are fired but eleven are expected. The score event sends nothing of its
        // own and shows up only as team_b_score in the round_finished body, with team 3 mapping to
        // team B when there is no roster, as here.
        plugin.FireEvent(new EventTeamScore { Teamid = 3, Score = 1 });
        plugin.FireEvent(new EventRoundEnd { Winner = 3, Reason = 7 });
        plugin.FireEvent(new EventRoundMvp { Userid = b1, Reason = 3 });
        plugin.FireEvent(new EventPlayerDisconnect { Userid = a2, Reason = 2 });
        host.WaitUntilSent();
        plugin.Unload(false);

        var received = host.Received;
        Assert.Equal(
            ["player_connected", "round_started", "player_hurt", "player_blind", "player_death", "player_death",
             "bomb_planted", "bomb_defused", "round_finished", "round_mvp", "player_disconnected"],
            received.Select(body => body.GetProperty("event").GetString()));
        Assert.All(received, body =>
        {
            Assert.Equal(5, body.GetProperty("match_id").GetInt32());
            Assert.Equal("de_mirage", body.GetProperty("map").GetString());
        });
        Assert.All(host.Platform.Events, kept => Assert.Equal("7", kept.ServerId));
        // The connect came before any round start, so it carries round 0; the hurt after the first
        // round start carries round 1.
        Assert.Equal(0, received[0].GetProperty("round").GetInt32());
        Assert.Equal(1, received[2].GetProperty("round").GetInt32());
        Assert.True(received[2].GetProperty("friendly_fire").GetBoolean());
        Assert.Equal(27, received[2].GetProperty("damage").GetInt32());
        Assert.Equal("102", received[2].GetProperty("victim_steam_id").GetString());
        Assert.False(received[3].GetProperty("team_flash").GetBoolean());
        Assert.True(received[4].GetProperty("teamkill").GetBoolean());
        Assert.True(received[4].GetProperty("headshot").GetBoolean());
        Assert.False(received[5].GetProperty("teamkill").GetBoolean());
        // Host.Player names each player p plus the id, so the assister of the second kill is p102.
        Assert.Equal("p102", received[5].GetProperty("assister").GetString());
        Assert.Equal(1, received[6].GetProperty("site").GetInt32());
        Assert.Equal(3, received[8].GetProperty("winner").GetInt32());
        Assert.Equal(7, received[8].GetProperty("reason").GetInt32());
        Assert.Equal(1, received[8].GetProperty("team_b_score").GetInt32());
        Assert.Equal("201", received[9].GetProperty("steam_id").GetString());
        Assert.Equal(2, received[10].GetProperty("reason").GetInt32());
    }

    [Theory]
    [InlineData(false, 5)]
    [InlineData(true, 0)]
    public void NothingIsSentWhileDisabledOrWithoutAMatch(bool enabled, int matchId)
    {
        using var host = new Host();
        // Both cases, disabled with a match and enabled with match 0, must send nothing;
        // ReadAllLines also requires that the journal file was created anyway.
        var config = host.Config(matchId);
        config.Enabled = enabled;
        var plugin = Host.Load(config);

        plugin.FireEvent(new EventRoundStart());
        plugin.Unload(false);

        Assert.Empty(host.Platform.Events);
        Assert.Empty(File.ReadAllLines(host.JournalPath));
    }

    [Fact]
    public void TeamScoresFollowTheRostersAndTheSeriesEndsAtItsMajority()
    {
        using var host = new Host();
        // Team A starts on side 3 and team B on side 2, matching the roster ids in the assignment;
        // with three maps, two wins make a majority.
        var teamA = new[] { Host.Player(101, 3), Host.Player(102, 3) };
        var teamB = Host.Player(201, 2);
        File.WriteAllText(Path.Combine(host.Folder, "7.json"), """
            {"active":true,"match_id":42,"matchzy_config_url":"http://127.0.0.1/match/42",
             "team_a_steam_ids":["101","102"],"team_b_steam_ids":["201"],"num_maps":3}
            """);
        var plugin = Host.Load(host.Config(matchId: 0, autoAssignment: true));
        Host.WaitFor(() => Server.Commands.Count == 1);

        // Map 1: team B wins on the terrorist side.
        plugin.FireEvent(new EventTeamScore { Teamid = 2, Score = 13 });
        plugin.FireEvent(new EventTeamScore { Teamid = 3, Score = 10 });
        // Side 2 holds team B, so the round end reports team A 10 and team B 13.
        plugin.FireEvent(new EventRoundEnd { Winner = 2 });
        plugin.FireEvent(new EventCsWinPanelMatch());
        // The side scores were reset, so this map is tied.
        plugin.FireEvent(new EventCsWinPanelMatch());
        // Map 2: the sides swap and team B wins on the counter-terrorist side.
        foreach (var player in teamA)
            player.TeamNum = 2;
        teamB.TeamNum = 3;
        plugin.FireEvent(new EventTeamScore { Teamid = 2, Score = 5 });
        plugin.FireEvent(new EventTeamScore { Teamid = 3, Score = 13 });
        // Team B's second map win brings the series to 0–2, a majority of three, so match_finished
        // follows and carries the series score in its team score fields.
        plugin.FireEvent(new EventCsWinPanelMatch());
        host.WaitUntilSent();
        plugin.Unload(false);

        var received = host.Received;
        // Joins the team_ fields in the order the body lists them, so the expectation also fixes
        // their order.
        string Scores(JsonElement body) => string.Join(" ", body.EnumerateObject()
            .Where(field => field.Name.StartsWith("team_")).Select(field => $"{field.Name}={field.Value}"));
        Assert.All(received, body => Assert.Equal(42, body.GetProperty("match_id").GetInt32()));
        Assert.Equal(
            [
                "round_finished team_a_score=10 team_b_score=13",
                "map_finished team_a_score=10 team_b_score=13 team_a_series_score=0 team_b_series_score=1",
                "map_finished team_a_score=5 team_b_score=13 team_a_series_score=0 team_b_series_score=2",
                "match_finished team_a_score=0 team_b_score=2"
            ],
            received.Select(body => $"{body.GetProperty("event").GetString()} {Scores(body)}"));
    }

    [Fact]
    public void AfkIsReportedFromTheThirdInactiveRoundForTrackedPlayersOnly()
    {
        using var host = new Host();
        // Player 101 never moves. Each round, 102 steps 31 units along x and 103 steps 32 along y.
        // Player 201 flashes 102, and 202 is a bot.
        Host.Player(101, 2);
        var drifting = Host.Player(102, 2);
        var moving = Host.Player(103, 2);
        var flashing = Host.Player(201, 3);
        Host.Player(202, 3).IsBot = true;
        var plugin = Host.Load(host.Config());

        for (var round = 1; round <= 3; round++)
        {
            plugin.FireEvent(new EventRoundStart());
            drifting.PlayerPawn.Value!.AbsOrigin = new Vector(31 * round, 0, 0);
            moving.PlayerPawn.Value!.AbsOrigin = new Vector(0, 32 * round, 0);
            // The flasher acted; the blinded player did not.
            plugin.FireEvent(new EventPlayerBlind { Attacker = flashing, Userid = drifting });
            plugin.FireEvent(new EventRoundEnd());
        }
        host.WaitUntilSent();
        plugin.Unload(false);

        // Only 101 and 102 are reported, once each with 3 rounds. A 31-unit step counts as
        // inactive and a 32-unit step as movement, flashing counts as action, and the bot is
        // skipped.
        Assert.Equal(
            ["101 3", "102 3"],
            host.Received.Where(body => body.GetProperty("event").GetString() == "afk_detected")
                .Select(body => $"{body.GetProperty("player_steam_id")} {body.GetProperty("rounds")}"));
    }

    [Fact]
    public void EventsPublishedWhileThePlatformIsDownArriveInOrderAfterARestart()
    {
        using var host = new Host();
        var config = host.Config();
        // Disposing before Load makes every send fail; Port still holds the number, so a new
        // server can take it later.
        host.Platform.Dispose();
        var plugin = Host.Load(config);
        plugin.FireEvent(new EventRoundStart());
        plugin.FireEvent(new EventBombPlanted());
        plugin.FireEvent(new EventRoundEnd());
        plugin.Unload(false);
        // All three events stay in the journal after Unload, including the plant fired with no
        // player.
        Assert.Equal(3, File.ReadAllLines(host.JournalPath).Length);

        // A new server takes the same port, and the restarted plugin sends the kept lines in their
        // journal order.
        using var platform = new LivePlatformServer(host.Platform.Port, Host.Key, host.Folder);
        var restarted = Host.Load(config);
        host.WaitUntilSent();
        restarted.Unload(false);

        Assert.Equal(
            ["round_started", "bomb_planted", "round_finished"],
            platform.Events.Select(kept => JsonDocument.Parse(kept.Body).RootElement.GetProperty("event").GetString()));
    }

    [Fact]
    public void TheJournalKeepsTheNewestTenThousandEvents()
    {
        using var host = new Host();
        host.Platform.Dispose();
        var plugin = Host.Load(host.Config());

        // With the platform down nothing leaves the journal. Of 10,002 events the newest 10,000
        // remain, so the first line is round 3. The trailing comma keeps rounds such as 30 from
        // matching.
        for (var round = 1; round <= 10_002; round++)
            plugin.FireEvent(new EventRoundStart());
        plugin.Unload(false);

        var journal = File.ReadAllLines(host.JournalPath);
        Assert.Equal(10_000, journal.Length);
        Assert.Contains("\"round\":3,", journal[0]);
    }
}
