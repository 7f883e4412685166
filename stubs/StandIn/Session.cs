// Stand-in for starting the game: the engine, the BepInEx Chainloader, the world, and the host's input commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace StandIn {
    public sealed class SessionOptions {
        /// <summary>--server PORT: a dedicated server (batch mode, no player).</summary>
        public int? ServerPort;
        /// <summary>--join PORT: a client of the server on 127.0.0.1:PORT.</summary>
        public int? JoinPort;
        public string Name = "Ragnar";
        public string World = "Midgard";
        /// <summary>The game folder: BepInEx/config, BepInEx/plugins, persistent data.</summary>
        public string DataDir = Path.Combine(Environment.CurrentDirectory, "game");

        public bool Dedicated => ServerPort.HasValue;

        /// <summary>Reads --server PORT, --join PORT, --name NAME, --world NAME, --data DIR.</summary>
        public static SessionOptions Parse(string[] args) {
            // These double-dash options belong to this host, not the game, whose dedicated server
            // takes single-dash -name, -port and -world instead.
            var o = new SessionOptions();
            for (var i = 0; i < args.Length; i++) {
                var value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"{args[i]} needs a value");
                switch (args[i]) {
                    case "--server": o.ServerPort = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--join": o.JoinPort = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--name": o.Name = value; break;
                    case "--world": o.World = value; break;
                    case "--data": o.DataDir = Path.GetFullPath(value); break;
                    default: throw new ArgumentException($"unknown option {args[i]}");
                }
                i++;
            }
            return o;
        }
    }

    /// <summary>One run of the game: started by the host or a test, driven by one command a line.</summary>
    public sealed class Session : IDisposable {
        public SessionOptions Options { get; }

        Session(SessionOptions options) { Options = options; }

        /// <summary>
        /// Starts the engine, installs the plug-ins found beside the host into BepInEx/plugins, runs the
        /// Chainloader as BepInEx does, then builds the world.
        /// </summary>
        public static Session Start(SessionOptions options) {
            Engine.Reset();
            Directory.CreateDirectory(options.DataDir);
            Engine.Configure(options.Dedicated, options.DataDir);
            BepInEx.Paths.SetPaths(options.DataDir, options.Dedicated);
            Directory.CreateDirectory(BepInEx.Paths.PluginPath);
            // BepInEx itself installs nothing: here only PlayerMapLayers.dll is copied from beside
            // the host, replacing any earlier copy. If it is absent, the Chainloader loads
            // whatever is already in the plugins folder.
            var built = Path.Combine(AppContext.BaseDirectory, "PlayerMapLayers.dll");
            if (File.Exists(built)) File.Copy(built, Path.Combine(BepInEx.Paths.PluginPath, "PlayerMapLayers.dll"), true);
            BepInEx.Bootstrap.Chainloader.Start();
            World.Build(options);
            Engine.Frame();
            return new Session(options);
        }

        /// <summary>Runs one command line and returns what it printed.</summary>
        public string Run(string line) {
            var parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            var command = parts[0].ToLowerInvariant();
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (command) {
                case "frame":
                    var n = rest.Length > 0 ? int.Parse(rest, CultureInfo.InvariantCulture) : 1;
                    Engine.Frames(n);
                    return $"ran {n} frame(s); time {Time.time.ToString("0.00", CultureInfo.InvariantCulture)} s";
                case "key": {
                    var key = ParseKey(rest);
                    InputState.Press(key);
                    Engine.Frame();
                    InputState.Release(key);
                    Engine.Frame();
                    return $"pressed {key}";
                }
                case "hold": {
                    var key = ParseKey(rest);
                    InputState.Press(key);
                    Engine.Frame();
                    return $"holding {key}";
                }
                case "release": {
                    var key = ParseKey(rest);
                    InputState.Release(key);
                    Engine.Frame();
                    return $"released {key}";
                }
                case "mouse": {
                    var xy = rest.Split(' ');
                    InputState.MoveTo(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
                    Engine.Frame();
                    return $"mouse at {rest}";
                }
                case "down":
                    InputState.Press(ParseButton(rest));
                    Engine.Frame();
                    return $"button {rest} down";
                case "up":
                    InputState.Release(ParseButton(rest));
                    Engine.Frame();
                    return $"button {rest} up";
                case "scroll":
                    InputState.Scroll = new Vector2(0f, float.Parse(rest, CultureInfo.InvariantCulture));
                    Engine.Frame();
                    return $"scrolled {rest}";
                case "type":
                    InputState.Typed = rest;
                    Engine.Frame();
                    return $"typed \"{rest}\"";
                case "click":
                    if (!GuiDriver.QueueClick(rest)) return $"no control \"{rest}\" was drawn last frame";
                    Engine.Frame();
                    Engine.Frame();
                    return $"clicked \"{rest}\"";
                case "press":
                    if (!UiDriver.Press(rest)) return $"no active object at \"{rest}\"";
                    Engine.Frame();
                    return $"pressed {rest}";
                case "show":
                    var text = new StringBuilder();
                    text.AppendLine("IMGUI:");
                    foreach (var l in GuiDriver.Describe()) text.Append("  ").AppendLine(l);
                    text.AppendLine("UI:");
                    foreach (var l in UiDriver.Describe()) text.Append("  ").AppendLine(l);
                    return text.ToString().TrimEnd();
                case "config": {
                    var setting = System.Text.RegularExpressions.Regex.Match(rest, @"^\[(.+?)\]\s*(\S+)\s*=\s*(.*)$");
                    if (!setting.Success) return "config [Section] Key = value";
                    var done = BepInEx.Configuration.ConfigFile.SetWhileRunning(setting.Groups[1].Value, setting.Groups[2].Value, setting.Groups[3].Value.Trim());
                    Engine.Frame();
                    return done;
                }
                case "help":
                    return "input: frame [N], key K, hold K, release K, mouse X Y, down B, up B, scroll D, click TEXT, press PATH, type TEXT, show, quit\n" +
                           "settings: config [Section] Key = value\n" +
                           "game: " + string.Join(", ", World.Commands);
                default:
                    var args = rest.Length == 0 ? Array.Empty<string>() : rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    return World.Run(command, args) ?? $"unknown command \"{command}\" (help lists them)";
            }
        }

        /// <summary>A key by its KeyCode name in any case; a single digit is the number row.</summary>
        public static KeyCode ParseKey(string name) {
            if (name.Length == 1 && char.IsDigit(name[0])) return KeyCode.Alpha0 + (name[0] - '0');
            if (string.Equals(name, "Esc", StringComparison.OrdinalIgnoreCase)) return KeyCode.Escape;
            if (string.Equals(name, "Enter", StringComparison.OrdinalIgnoreCase)) return KeyCode.Return;
            if (Enum.TryParse<KeyCode>(name, true, out var key)) return key;
            throw new ArgumentException($"unknown key \"{name}\"");
        }

        static KeyCode ParseButton(string name) => name.ToLowerInvariant() switch {
            "0" or "left" => KeyCode.Mouse0,
            "1" or "right" => KeyCode.Mouse1,
            "2" or "middle" => KeyCode.Mouse2,
            _ => throw new ArgumentException($"unknown mouse button \"{name}\" (0, 1, 2, left, right, middle)")
        };

        /// <summary>Quits: the world and every plug-in object are destroyed (OnDestroy runs), the network closes.</summary>
        public void Dispose() {
            World.Stop();
            Engine.Reset();
        }
    }
}
