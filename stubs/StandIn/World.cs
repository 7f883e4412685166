// Stand-in for the game's world: the scene the host builds (player, map, HUD, inventory, table, workbench, chest, creature) and the game commands.
using System;

namespace StandIn {
    public static class World {
        /// <summary>The game commands, for the host's help.</summary>
        public static readonly string[] Commands = Array.Empty<string>();

        /// <summary>Builds the scene after the Chainloader has run.</summary>
        public static void Build(SessionOptions options) { }

        /// <summary>Runs a game command; null when it is not one.</summary>
        public static string Run(string command, string[] args) => null;

        /// <summary>Closes the network and forgets the world.</summary>
        public static void Stop() { }
    }
}
