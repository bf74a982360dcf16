/*
 * Checks the automatic assignment flow. The plugin fetches server 7's assignment from the platform
 * server, which reads it from 7.json in the host folder. The plugin then renames the server and
 * sends one load command per match. Once the file is gone and the platform answers inactive, the
 * plugin restores the hostname. The second test posts events to a path the platform answers with
 * 404, so they stay in the journal through Unload.
 */
using System.Text.Json;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Cvars;

namespace DradaRio.Tests;

public sealed class AssignmentTests
{
    [Fact]
    public void AnAssignmentRenamesAndLoadsOncePerMatchAndItsEndRestoresTheServer()
    {
        using var host = new Host();
        var file = Path.Combine(host.Folder, "7.json");
        void Assign(int matchId, string hostname, string url) => File.WriteAllText(file, JsonSerializer.Serialize(
            new { active = true, match_id = matchId, desired_hostname = hostname, matchzy_config_url = url }));
        // 9 + 70 = 79 characters; the wait below expects only the first 63 of them to reach the
        // hostname.
        var longName = "Match 42 " + new string('x', 70);
        Assign(42, longName, "http://127.0.0.1/match/42");
        // Match id 0 leaves the match to the assignment, so events carry an id only while an
        // assignment is active.
        var plugin = Host.Load(host.Config(matchId: 0, autoAssignment: true));

        Host.WaitFor(() => ConVar.Hostname.StringValue == longName[..63]);
        Assert.Equal([$"matchzy_loadmatch_url \"http://127.0.0.1/match/42\" \"x-brilalin-key\" \"{Host.Key}\""],
            Server.Commands);
        // A repeated poll of the same match renames the server again but does not reload it.
        Assign(42, "Match 42, map 2", "http://127.0.0.1/match/42");
        Host.WaitFor(() => ConVar.Hostname.StringValue == "Match 42, map 2");
        File.Delete(file);
        Host.WaitFor(() => ConVar.Hostname.StringValue == "Original host");
        // A URL that would break out of the quoted console command is never loaded; the end of
        // that assignment still restores the server.
        Assign(43, "Match 43", "http://127.0.0.1/match/43\"; quit; \"");
        Host.WaitFor(() => ConVar.Hostname.StringValue == "Match 43");
        plugin.FireEvent(new EventRoundStart());
        File.Delete(file);
        Host.WaitFor(() => ConVar.Hostname.StringValue == "Original host");
        // This round start comes after the assignment ended and the match id is 0 again, so the
        // match id assertion below expects it never to arrive.
        plugin.FireEvent(new EventRoundStart());
        host.WaitUntilSent();
        plugin.Unload(false);

        Assert.Single(Server.Commands);
        Assert.Equal([43], host.Received.Select(body => body.GetProperty("match_id").GetInt32()));
    }

    [Fact]
    public void UnloadRestoresTheHostnameAndKeepsUnsentEventsInTheJournal()
    {
        using var host = new Host();
        File.WriteAllText(Path.Combine(host.Folder, "7.json"), """{"active":true,"match_id":42,"desired_hostname":"Match 42"}""");
        var config = host.Config(matchId: 0, autoAssignment: true);
        // Events go to a path the platform refuses; the assignment comes from its own URL.
        config.AssignmentUrl = $"http://127.0.0.1:{host.Platform.Port}/api/live/servers/7/assignment";
        // A POST to any path other than /api/live/events gets 404 from the platform server, so
        // every send fails.
        config.ApiUrl = $"http://127.0.0.1:{host.Platform.Port}/api/live/closed";
        var plugin = Host.Load(config);
        Host.WaitFor(() => ConVar.Hostname.StringValue == "Match 42");

        plugin.FireEvent(new EventRoundStart());
        plugin.Unload(false);
        Server.RunWorldUpdates();

        Assert.Equal("Original host", ConVar.Hostname.StringValue);
        Assert.Contains("\"round_started\"", Assert.Single(File.ReadAllLines(host.JournalPath)));
        Assert.Empty(host.Platform.Events);
    }
}
