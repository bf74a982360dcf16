/*
 * Queues live match events on disk and delivers them one at a time, oldest first, to the API.
 * Publish adds each event to an in-memory list and appends it to a JSON-lines journal under one
 * lock, then wakes the single background worker. The worker sends the head event, removes it on
 * success and backs off on failure. CompactLocked rewrites the journal from the list on overflow,
 * after 100 acknowledgements, when the queue empties and at disposal. LoadQueue rebuilds the list
 * from the journal at startup, so unsent events survive a restart.
 */
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace DradaRio;

/// <summary>
/// The id and time are fixed at publish, so each retry sends the same event id and timestamp.
/// </summary>
public sealed record DurableLiveEvent(
    string EventId,
    long OccurredAtUnix,
    LiveEvent Payload);

public sealed class EventPublisher : IAsyncDisposable
{
    /// <summary>
    /// Caps the in-memory list and the number of events loaded at startup; the oldest events beyond
    /// the cap are dropped.
    /// </summary>
    private const int MaxQueuedEvents = 10_000;
    private readonly DradaRioConfig _config;
    private readonly ILogger _logger;
    private readonly HttpClient _client;
    /// <summary>
    /// One-slot wake-up channel. DropWrite discards extra signals while one is pending, so many
    /// publishes wake the worker once, and it then drains the list.
    /// </summary>
    private readonly Channel<bool> _signal = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
            SingleWriter = false
        });
    private readonly CancellationTokenSource _cancellation = new();
    private readonly object _queueLock = new();
    private readonly string _journalPath;
    private readonly List<DurableLiveEvent> _queue;
    private readonly Task _worker;
    /// <summary>
    /// Counts acknowledgements since the last rewrite. Until a rewrite, acknowledged events stay in
    /// the file, so a restart before compaction loads them again.
    /// </summary>
    private int _ackedSinceCompaction;

    public EventPublisher(DradaRioConfig config, ILogger logger, string defaultQueueDirectory)
    {
        _config = config;
        _logger = logger;
        _client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(Math.Clamp(config.RequestTimeoutSeconds, 2, 30))
        };
        var queueDirectory = string.IsNullOrWhiteSpace(config.QueueDirectory)
            ? defaultQueueDirectory
            : Path.GetFullPath(config.QueueDirectory);
        Directory.CreateDirectory(queueDirectory);
        // One journal per server id; for example, server 5 uses server-5-events.jsonl.
        _journalPath = Path.Combine(queueDirectory, $"server-{config.ServerId}-events.jsonl");
        _queue = LoadQueue();
        _worker = Task.Run(ProcessQueueAsync);
        Signal();
        if (_queue.Count > 0)
            _logger.LogWarning("Brilalin restored {Count} unsent events from disk", _queue.Count);
    }

    public bool Publish(LiveEvent liveEvent)
    {
        // Returns false without storing the event when publishing is disabled, the server or match
        // id is below 1, or no plugin key is set.
        if (!_config.Enabled || _config.ServerId < 1 || liveEvent.MatchId < 1 ||
            string.IsNullOrWhiteSpace(_config.PluginKey))
            return false;

        var queuedEvent = new DurableLiveEvent(
            $"evt_{Guid.NewGuid():N}",
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            liveEvent);

        lock (_queueLock)
        {
            _queue.Add(queuedEvent);
            // Appending under the same lock as the add keeps the file order equal to the list
            // order.
            File.AppendAllText(_journalPath,
                JsonSerializer.Serialize(queuedEvent) + Environment.NewLine,
                Encoding.UTF8);

            if (_queue.Count > MaxQueuedEvents)
            {
                // For example, 10,001 entries lose the first one, and the journal is rewritten
                // because it still holds the dropped line.
                _queue.RemoveRange(0, _queue.Count - MaxQueuedEvents);
                CompactLocked();
                _logger.LogError("Brilalin event queue exceeded {Limit}; the oldest events were removed",
                    MaxQueuedEvents);
            }
        }

        Signal();
        return true;
    }

    private async Task ProcessQueueAsync()
    {
        var failures = 0;
        try
        {
            while (!_cancellation.IsCancellationRequested)
            {
                DurableLiveEvent? queuedEvent;
                lock (_queueLock)
                    queuedEvent = _queue.FirstOrDefault();

                if (queuedEvent is null)
                {
                    // When the queue is empty, waits for a Publish signal and then checks again.
                    await _signal.Reader.ReadAsync(_cancellation.Token);
                    continue;
                }

                if (await SendAsync(queuedEvent, _cancellation.Token))
                {
                    failures = 0;
                    lock (_queueLock)
                    {
                        // Removes by id rather than by position, because Publish may have trimmed
                        // the head while the send was in flight, leaving the sent event elsewhere
                        // or gone.
                        var index = _queue.FindIndex(item => item.EventId == queuedEvent.EventId);
                        if (index >= 0)
                            _queue.RemoveAt(index);

                        _ackedSinceCompaction++;
                        // Rewrites the journal when nothing is left or after every 100 acks, which
                        // bounds how many already-sent events a restart reloads.
                        if (_queue.Count == 0 || _ackedSinceCompaction >= 100)
                            CompactLocked();
                    }
                    continue;
                }

                failures++;
                // The delay doubles with each consecutive failure: 1, 2, 4, 8, 16 and 32 seconds,
                // then 60 from the seventh failure on, since 2^6 = 64 is capped. A success resets
                // it to 1.
                await Task.Delay(TimeSpan.FromSeconds(
                        Math.Min(60, Math.Pow(2, Math.Min(failures - 1, 6)))),
                    _cancellation.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task<bool> SendAsync(
        DurableLiveEvent queuedEvent,
        CancellationToken cancellationToken)
    {
        try
        {
            // The body is serialized once, and that same string is both signed and sent, so the
            // signature covers exactly what is posted.
            var json = JsonSerializer.Serialize(queuedEvent.Payload);
            var timestamp = queuedEvent.OccurredAtUnix.ToString();
            // HMAC-SHA256 keyed with the plugin key over "timestamp.eventId.body", sent as
            // lowercase hex with a sha256= prefix.
            var signedPayload = $"{timestamp}.{queuedEvent.EventId}.{json}";
            var signature = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
                Encoding.UTF8.GetBytes(_config.PluginKey),
                Encoding.UTF8.GetBytes(signedPayload))).ToLowerInvariant();

            using var request = new HttpRequestMessage(HttpMethod.Post, _config.ApiUrl)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            request.Headers.Add("x-brilalin-server-id", _config.ServerId.ToString());
            request.Headers.Add("x-brilalin-timestamp", timestamp);
            request.Headers.Add("x-brilalin-event-id", queuedEvent.EventId);
            request.Headers.Add("x-brilalin-signature", "sha256=" + signature);
            request.Headers.Add("x-brilalin-plugin-version", DradaRioPlugin.CurrentVersion);
            request.Headers.Add("x-brilalin-durable", "1");

            using var response = await _client.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
                return true;

            _logger.LogWarning("Brilalin retained event {EventId}; API returned HTTP {StatusCode}",
                queuedEvent.EventId, (int)response.StatusCode);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // Timeouts and network errors count as failures. During disposal a cancelled send also
            // lands here, and the following delay then throws and ends the worker.
            _logger.LogWarning(error, "Brilalin retained event {EventId}; delivery will retry",
                queuedEvent.EventId);
        }

        return false;
    }

    private List<DurableLiveEvent> LoadQueue()
    {
        var loaded = new List<DurableLiveEvent>();
        if (!File.Exists(_journalPath))
            return loaded;

        try
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Reads line by line; for duplicate event ids, the first occurrence is kept.
            foreach (var line in File.ReadLines(_journalPath))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                // A malformed line, such as one cut short by a crash during an append, is skipped;
                // the events before and after it are kept.
                DurableLiveEvent? queuedEvent;
                try { queuedEvent = JsonSerializer.Deserialize<DurableLiveEvent>(line); }
                catch (JsonException error)
                {
                    _logger.LogWarning(error, "Brilalin skipped a malformed line in the durable event queue");
                    continue;
                }
                if (queuedEvent is not null && seen.Add(queuedEvent.EventId))
                    loaded.Add(queuedEvent);
            }
        }
        catch (Exception error)
        {
            // If reading fails partway, the events loaded before the failure are kept.
            _logger.LogError(error, "Brilalin could not read the durable event queue; preserving the file for inspection");
        }

        // Keeps only the newest 10,000 events, matching the in-memory cap.
        return loaded.TakeLast(MaxQueuedEvents).ToList();
    }

    private void CompactLocked()
    {
        // Writes to a temporary file and moves it over the journal, so the journal is replaced
        // whole. The caller must hold _queueLock because this reads _queue.
        var tempPath = _journalPath + ".tmp";
        File.WriteAllLines(tempPath, _queue.Select(item => JsonSerializer.Serialize(item)), Encoding.UTF8);
        File.Move(tempPath, _journalPath, overwrite: true);
        _ackedSinceCompaction = 0;
    }

    /// <summary>
    /// TryWrite fails when a signal is already pending, and that pending signal already covers this
    /// call.
    /// </summary>
    private void Signal() => _signal.Writer.TryWrite(true);

    public async ValueTask DisposeAsync()
    {
        _cancellation.Cancel();
        try { await _worker; }
        catch (OperationCanceledException) { }
        // The final rewrite leaves only unsent events in the journal for the next start.
        lock (_queueLock)
            CompactLocked();
        _client.Dispose();
        _cancellation.Dispose();
    }
}
