// The plugin and the host stand-in share static server state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradaRio.Tests;

public sealed class ConfigAndLoadTests
{
    /// <summary>
    /// Both a relative URL and a non-HTTP scheme are refused, and the check runs even with Enabled
    /// false.
    /// </summary>
    [Theory]
    [InlineData("/api/live/events")]
    [InlineData("ftp://127.0.0.1/api/live/events")]
    public void OnConfigParsedRefusesAnApiUrlThatIsNotAbsoluteHttpEvenWhenDisabled(string apiUrl)
    {
        var plugin = new DradaRioPlugin();

        Assert.Throws<InvalidOperationException>(() =>
            plugin.OnConfigParsed(new DradaRioConfig { Enabled = false, ApiUrl = apiUrl }));
    }

    /// <summary>
    /// Server id 0 is refused, and so is a 19-character key, while the 20-character key in the next
    /// test passes.
    /// </summary>
    [Theory]
    [InlineData(0, "0123456789abcdefghij")]
    [InlineData(7, "0123456789abcdefghi")]
    public void OnConfigParsedRefusesAnEnabledConfigWithoutServerIdOrLongKey(int serverId, string key)
    {
        var plugin = new DradaRioPlugin();

        Assert.Throws<InvalidOperationException>(() =>
            plugin.OnConfigParsed(new DradaRioConfig { Enabled = true, ServerId = serverId, PluginKey = key }));
    }

    /// <summary>
    /// The interval is clamped in place into 5 to 300 seconds: 1 becomes 5, 10 stays, 301 becomes
    /// 300, and the plugin keeps the same config object.
    /// </summary>
    [Theory]
    [InlineData(1, 5)]
    [InlineData(10, 10)]
    [InlineData(301, 300)]
    public void OnConfigParsedClampsThePollIntervalAndKeepsTheConfig(int seconds, int expected)
    {
        var plugin = new DradaRioPlugin();
        var config = new DradaRioConfig
        {
            Enabled = true, ServerId = 7, PluginKey = "0123456789abcdefghij", AssignmentPollSeconds = seconds
        };

        plugin.OnConfigParsed(config);

        Assert.Same(config, plugin.Config);
        Assert.Equal(expected, config.AssignmentPollSeconds);
    }

    /// <summary>
    /// Twelve is the number of distinct event types in the events file, since RegisteredEvents
    /// counts types; the journal file exists even though no event was fired.
    /// </summary>
    [Fact]
    public void LoadRegistersTheTwelveGameEventHandlersAndOpensTheJournalUnderTheGameDirectory()
    {
        using var host = new Host();

        var plugin = Host.Load(host.Config());
        plugin.Unload(false);

        Assert.Equal(12, plugin.RegisteredEvents.Count);
        Assert.True(File.Exists(host.JournalPath));
    }
}
