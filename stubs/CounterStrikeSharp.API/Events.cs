// Stand-in for the CounterStrikeSharp host: the game events that src/ registers, with the fields
// that it reads; the host fills them in before it fires one.
namespace CounterStrikeSharp.API.Core;

/// <summary>
/// Each class is a plain property bag that the host fills. CounterStrikeSharp's own event classes
/// read and write these fields through the native game event and carry more of them.
/// </summary>
public sealed class EventRoundStart : GameEvent;

public sealed class EventRoundEnd : GameEvent
{
    public int Winner { get; set; }
    public int Reason { get; set; }
}

public sealed class EventTeamScore : GameEvent
{
    public int Teamid { get; set; }
    public int Score { get; set; }
}

public sealed class EventCsWinPanelMatch : GameEvent;

public sealed class EventPlayerDeath : GameEvent
{
    public CCSPlayerController? Attacker { get; set; }
    public CCSPlayerController? Userid { get; set; }
    public CCSPlayerController? Assister { get; set; }
    public string Weapon { get; set; } = "";
    public bool Headshot { get; set; }
}

public sealed class EventPlayerHurt : GameEvent
{
    public CCSPlayerController? Attacker { get; set; }
    public CCSPlayerController? Userid { get; set; }
    public string Weapon { get; set; } = "";
    public int DmgHealth { get; set; }
    public int Health { get; set; }
    public int Hitgroup { get; set; }
}

public sealed class EventRoundMvp : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
    public int Reason { get; set; }
}

public sealed class EventBombPlanted : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
    public int Site { get; set; }
}

public sealed class EventBombDefused : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
    public int Site { get; set; }
}

public sealed class EventPlayerConnectFull : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
}

public sealed class EventPlayerDisconnect : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
    public int Reason { get; set; }
}

public sealed class EventPlayerBlind : GameEvent
{
    public CCSPlayerController? Attacker { get; set; }
    public CCSPlayerController? Userid { get; set; }
    public float BlindDuration { get; set; }
}
