using System;
using System.IO;
using System.Linq;
using StandIn;

namespace PlayerMapLayers.Tests {
    /// <summary>
    /// The host's world with the plug-in loaded by the Chainloader, in a fresh game folder; the
    /// console (the BepInEx and Unity logs) is captured while it runs.
    /// </summary>
    sealed class Game : IDisposable {
        readonly TextWriter _console = System.Console.Out;
        readonly StringWriter _log = new StringWriter();
        public readonly Session Session;
        public readonly string Folder;

        public Game(SessionOptions options = null, string folder = null) {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "pml-test-" + Guid.NewGuid().ToString("N"));
            options ??= new SessionOptions();
            options.DataDir = Folder;
            System.Console.SetOut(_log);
            Engine.Errors.Clear();
            Session = Session.Start(options);
        }

        /// <summary>Everything logged since the start.</summary>
        public string Log => _log.ToString();

        /// <summary>Runs host commands, one a line, and returns what they printed.</summary>
        public string Run(params string[] lines) => string.Join("\n", lines.Select(Session.Run));

        public string Show() => Session.Run("show");

        public string ConfigFile(string name) => File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", name));

        public void Dispose() {
            try { Session.Dispose(); }
            finally { System.Console.SetOut(_console); }
        }
    }
}
