/*
 * Polls a live-service endpoint in the background for this server's match assignment and applies
 * it to the game server. Each successful poll goes through Apply, which reports the assignment
 * through the setAssignment callback at once and defers the hostname change and the match load to
 * the next world update. An inactive reply clears the callback and restores the hostname captured
 * at construction. The polling thread and the deferred callbacks share _currentAssignment and
 * _loadedMatchId, and DisposeAsync stops the loop, waits for it and restores the hostname.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Modules.Cvars;
using Microsoft.Extensions.Logging;

namespace DradaRio;

public sealed class AssignmentManager : IAsyncDisposable
{
    private readonly DradaRioConfig _config;
    private readonly ILogger _logger;
    private readonly Action<AssignmentResponse?> _setAssignment;
    private readonly HttpClient _client;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Task _worker;
    /// <summary>
    /// Read once at construction; RestoreHostname does nothing when this is null or blank.
    /// </summary>
    private readonly string? _originalHostname;
    /// <summary>
    /// Starts at the configured match id, so an assignment for that same id is not loaded again. A
    /// nonzero value also makes a later inactive poll restore the hostname.
    /// </summary>
    private int _loadedMatchId;
    // The assignment the last active poll published; null once it has ended.
    private volatile AssignmentResponse? _currentAssignment;

    public AssignmentManager(
        DradaRioConfig config,
        ILogger logger,
        Action<AssignmentResponse?> setAssignment)
    {
        _config = config;
        _logger = logger;
        _setAssignment = setAssignment;
        _loadedMatchId = config.MatchId;
        _originalHostname = ConVar.Find("hostname")?.StringValue;
        // The timeout is clamped to 2..30 seconds, so a configured 0 becomes 2 and 120 becomes 30.
        _client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(Math.Clamp(config.RequestTimeoutSeconds, 2, 30))
        };
        // Polling runs only when both flags are set; otherwise the completed task lets
        // DisposeAsync await it in the same way.
        _worker = config.Enabled && config.AutoAssignment
            ? Task.Run(PollAsync)
            : Task.CompletedTask;
    }

    private async Task PollAsync()
    {
        var assignmentUrl = ResolveAssignmentUrl();

        while (!_cancellation.IsCancellationRequested)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, assignmentUrl);
                request.Headers.Add("x-brilalin-key", _config.PluginKey);
                request.Headers.Add("x-brilalin-plugin-version", DradaRioPlugin.CurrentVersion);
                using var response = await _client.SendAsync(request, _cancellation.Token);
                if (response.IsSuccessStatusCode)
                    Apply(await response.Content.ReadFromJsonAsync<AssignmentResponse>(_cancellation.Token));
                else
                    _logger.LogWarning("Brilalin assignment check returned HTTP {StatusCode}", (int)response.StatusCode);
            }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
            {
                // Only cancellation of this manager's own token ends the loop. A request timeout
                // is also an OperationCanceledException, but it fails this filter and is logged by
                // the next handler while polling continues.
                break;
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException)
            {
                _logger.LogWarning(error,
                    "Brilalin assignment check failed; the current match is kept until the connection returns");
            }

            try
            {
                // Cancellation during the wait between polls also ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(_config.AssignmentPollSeconds), _cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void Apply(AssignmentResponse? assignment)
    {
        // An assignment counts only when it is active with a positive match id. A null body, an
        // inactive reply or match id 0 all take the ending path below.
        if (assignment?.Active == true && assignment.MatchId > 0)
        {
            _currentAssignment = assignment;
            _setAssignment(assignment);
            // The hostname write and the console command run on the next world update, not on the
            // polling thread, so a newer poll may have changed _currentAssignment by the time this
            // runs.
            Server.NextWorldUpdate(() =>
            {
                // An assignment that a later poll ended or replaced is neither shown nor loaded.
                if (_currentAssignment != assignment)
                    return;

                // For example, an 80-character desired name is set as its first 63 characters, and
                // a blank name leaves the hostname as it is.
                if (!string.IsNullOrWhiteSpace(assignment.DesiredHostname))
                    ConVar.Find("hostname")!.StringValue =
                        assignment.DesiredHostname[..Math.Min(63, assignment.DesiredHostname.Length)];

                // The config URL and the key are placed inside quoted console arguments, so
                // SafeHttpUrl rejects values with quotes or line breaks. An unchanged match id
                // skips the reload that every poll would otherwise repeat.
                if (_loadedMatchId != assignment.MatchId &&
                    SafeHttpUrl(assignment.MatchzyConfigUrl))
                {
                    Server.ExecuteCommand(
                        $"matchzy_loadmatch_url \"{assignment.MatchzyConfigUrl}\" \"x-brilalin-key\" \"{_config.PluginKey}\"");
                    _loadedMatchId = assignment.MatchId;
                    _logger.LogInformation("Brilalin automatically loaded match {MatchId}", assignment.MatchId);
                }
            });
            return;
        }

        // Already unassigned: repeated inactive polls do nothing. An assignment that was shown but
        // never loaded still counts as assigned, so its end restores the hostname.
        if (_loadedMatchId == 0 && _currentAssignment is null)
            return;

        _currentAssignment = null;
        _setAssignment(null);
        _loadedMatchId = 0;
        RestoreHostname();
        _logger.LogInformation("Brilalin assignment ended; original server hostname restored");
    }

    private string ResolveAssignmentUrl()
    {
        // An absolute AssignmentUrl from config is used as given; otherwise the URL is derived
        // from ApiUrl.
        if (Uri.TryCreate(_config.AssignmentUrl, UriKind.Absolute, out var explicitUrl))
            return explicitUrl.ToString();

        var apiUrl = new Uri(_config.ApiUrl);
        // Example: with an ApiUrl path of /api/live/events and ServerId 5, "./" resolves to
        // /api/live/ and the result path is /api/live/servers/5/assignment. Any other ApiUrl path
        // is replaced by /api/live/servers/5/assignment on the same host.
        var liveBase = new Uri(apiUrl,
            apiUrl.AbsolutePath.EndsWith("/events", StringComparison.OrdinalIgnoreCase) ? "./" : "/api/live/");
        return new Uri(liveBase, $"servers/{_config.ServerId}/assignment").ToString();
    }

    /// <summary>
    /// Requires an absolute http or https URL with no double quote, carriage return or line feed.
    /// </summary>
    private static bool SafeHttpUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme is "http" or "https" &&
        !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r');

    private void RestoreHostname()
    {
        if (string.IsNullOrWhiteSpace(_originalHostname))
            return;

        // Deferred like the other hostname writes, so it runs on the next world update even when
        // called from the polling thread or from disposal.
        Server.NextWorldUpdate(() => ConVar.Find("hostname")!.StringValue = _originalHostname);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the loop exits at its next request or delay, then await it before the
        // client and token source are disposed.
        _cancellation.Cancel();
        try { await _worker; }
        catch (OperationCanceledException) { }
        // A worker that failed, such as on a scheme HttpClient does not support, leaves the
        // hostname and the client to be released here as well.
        catch (Exception error) { _logger.LogError(error, "Brilalin assignment polling had stopped"); }
        RestoreHostname();
        _client.Dispose();
        _cancellation.Dispose();
    }
}

/// <summary>
/// JSON shape of the assignment reply, mapped from snake_case names. Only Active, MatchId,
/// DesiredHostname and MatchzyConfigUrl are read in this file.
/// </summary>
public sealed record AssignmentResponse(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("match_id")] int MatchId,
    [property: JsonPropertyName("desired_hostname")] string? DesiredHostname,
    [property: JsonPropertyName("matchzy_config_url")] string? MatchzyConfigUrl,
    [property: JsonPropertyName("team_a_steam_ids")] string[] TeamASteamIds,
    [property: JsonPropertyName("team_b_steam_ids")] string[] TeamBSteamIds,
    [property: JsonPropertyName("num_maps")] int NumMaps);
