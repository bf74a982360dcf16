// Stand-in for the CounterStrikeSharp host: the server state that src/ reads and the calls that it
// makes into the game, kept in memory so that a host program or a test can set and watch them.
using System.Collections.Concurrent;
using CounterStrikeSharp.API.Core;

namespace CounterStrikeSharp.API
{
    public static class Server
    {
        private static readonly ConcurrentQueue<Action> WorldUpdates = new();

        public static string MapName { get; set; } = "";
        public static string GameDirectory { get; set; } = "";

        /// <summary>
        /// Host side: the connected players, as Utilities.GetPlayers returns them.
        /// </summary>
        public static List<CCSPlayerController> Players { get; } = [];

        /// <summary>
        /// Host side: every command given to ExecuteCommand, in order.
        /// </summary>
        public static ConcurrentQueue<string> Commands { get; } = new();

        /// <summary>
        /// Queued from any thread; run on the game thread by RunWorldUpdates.
        /// </summary>
        public static void NextWorldUpdate(Action task) => WorldUpdates.Enqueue(task);

        public static void ExecuteCommand(string command)
        {
            Commands.Enqueue(command);
            Console.WriteLine($"[console] {command}");
        }

        /// <summary>
        /// Host side: runs the actions queued so far, as the next world update would.
        /// </summary>
        public static void RunWorldUpdates()
        {
            while (WorldUpdates.TryDequeue(out var task))
                task();
        }
    }

    public static class Utilities
    {
        public static List<CCSPlayerController> GetPlayers() => [.. Server.Players];
    }
}

namespace CounterStrikeSharp.API.Modules.Cvars
{
    public sealed class ConVar
    {
        /// <summary>
        /// The host holds one ConVar, "hostname".
        /// </summary>
        public static ConVar Hostname { get; } = new();

        public string StringValue { get; set; } = "";

        public static ConVar? Find(string name) => name == "hostname" ? Hostname : null;
    }
}

namespace CounterStrikeSharp.API.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MinimumApiVersionAttribute(int version) : Attribute
    {
        public int Version { get; } = version;
    }
}
