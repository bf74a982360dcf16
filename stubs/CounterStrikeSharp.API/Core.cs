// Stand-in for the CounterStrikeSharp host (a CS2 game server), which can't be had here: only the
// plugin types that src/ calls, plus what a host needs to hand the plugin its events.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CounterStrikeSharp.API.Core;

public enum HookResult
{
    Continue
}

public sealed class GameEventInfo;

public abstract class GameEvent;

public delegate HookResult GameEventHandler<in T>(T @event, GameEventInfo info) where T : GameEvent;

public class BasePluginConfig;

public interface IPluginConfig<T> where T : BasePluginConfig, new()
{
    T Config { get; set; }

    void OnConfigParsed(T config);
}

public abstract class BasePlugin
{
    private readonly Dictionary<Type, Delegate> _eventHandlers = [];

    public abstract string ModuleName { get; }
    public abstract string ModuleVersion { get; }
    public virtual string ModuleAuthor => "";
    public virtual string ModuleDescription => "";

    /// <summary>
    /// Set by the host before Load.
    /// </summary>
    public ILogger Logger { get; set; } = NullLogger.Instance;

    public virtual void Load(bool hotReload)
    {
    }

    public virtual void Unload(bool hotReload)
    {
    }

    public void RegisterEventHandler<T>(GameEventHandler<T> handler) where T : GameEvent =>
        _eventHandlers[typeof(T)] = Delegate.Combine(_eventHandlers.GetValueOrDefault(typeof(T)), handler);

    /// <summary>
    /// Host side: the event types that have handlers.
    /// </summary>
    public IReadOnlyCollection<Type> RegisteredEvents => _eventHandlers.Keys;

    /// <summary>
    /// Host side: fires one game event into the handlers registered for its type.
    /// </summary>
    public void FireEvent<T>(T @event) where T : GameEvent =>
        (_eventHandlers.GetValueOrDefault(typeof(T)) as GameEventHandler<T>)?.Invoke(@event, new GameEventInfo());
}

public sealed class Vector(float x, float y, float z)
{
    public float X { get; } = x;
    public float Y { get; } = y;
    public float Z { get; } = z;
}

public sealed class CCSPlayerPawn
{
    public Vector? AbsOrigin { get; set; }
}

public sealed class CHandle<T> where T : class
{
    public T? Value { get; set; }
}

public sealed class CCSPlayerController
{
    public bool IsValid { get; set; } = true;
    public bool IsBot { get; set; }
    public bool IsHLTV { get; set; }
    public ulong SteamID { get; set; }
    public string PlayerName { get; set; } = "";
    public byte TeamNum { get; set; }
    public CHandle<CCSPlayerPawn> PlayerPawn { get; } = new() { Value = new CCSPlayerPawn() };
}
