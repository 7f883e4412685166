using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using StandIn;
using UnityEngine;
using Xunit;
using static System.FormattableString;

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
            Folder = folder ?? NewFolder();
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

        /// <summary>A fresh game folder's path (not created).</summary>
        public static string NewFolder() => Path.Combine(Path.GetTempPath(), "pml-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>The client preferences file of a game folder.</summary>
        public static string Preferences(string folder) => Path.Combine(folder, "persistent", "PlayerMapLayers", "client-preferences.cfg");

        /// <summary>The screen rect (GUI pixels from the top-left) of the last control or object whose `show` line holds the text.</summary>
        public static Rect Drawn(string shown, string what) {
            var found = Regex.Matches(shown, Regex.Escape(what) + @"[^(\n]*\(x ([-\d.]+), y ([-\d.]+), w ([\d.]+), h ([\d.]+)\)");
            Assert.True(found.Count > 0, what + " not shown:\n" + shown);
            var g = found[found.Count - 1].Groups;
            float F(int i) => float.Parse(g[i].Value, CultureInfo.InvariantCulture);
            return new Rect(F(1), F(2), F(3), F(4));
        }

        /// <summary>A transform's screen rect in GUI pixels (origin top-left).</summary>
        public static Rect On(Transform t) {
            var c = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(c);
            return Rect.MinMaxRect(c[0].x, Screen.height - c[2].y, c[2].x, Screen.height - c[0].y);
        }

        /// <summary>Drags with the left button from one point to another (GUI pixels), through their midpoint.</summary>
        public void Drag(Vector2 from, Vector2 to) {
            var mid = (from + to) / 2f;
            Run(Invariant($"mouse {from.x} {from.y}"), "down 0", Invariant($"mouse {mid.x} {mid.y}"), Invariant($"mouse {to.x} {to.y}"), "up 0");
        }

        /// <summary>Clicks with a mouse button at a point (GUI pixels).</summary>
        public void Click(Vector2 at, int button = 0) => Run(Invariant($"mouse {at.x} {at.y}"), "down " + button, "up " + button);

        public void Dispose() {
            try { Session.Dispose(); }
            finally { System.Console.SetOut(_console); }
        }
    }

    /// <summary>
    /// The host program (built beside the tests) as a child process with its own game folder, fed
    /// commands on its standard input; killed and its folder removed on dispose.
    /// </summary>
    sealed class Child : IDisposable {
        readonly Process _process;
        readonly StringBuilder _out = new StringBuilder();
        Timer _pump;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pml-child-" + Guid.NewGuid().ToString("N"));

        /// <param name="args">The host's options, without --data.</param>
        /// <param name="prepare">Writes into the game folder before the host starts.</param>
        public Child(string args, Action<string> prepare = null) {
            Directory.CreateDirectory(Folder);
            prepare?.Invoke(Folder);
            var host = Path.Combine(AppContext.BaseDirectory, "Host.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{host}\" {args} --data \"{Folder}\"") {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
            });
            _process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            WaitFor("ready:");
        }

        /// <summary>Everything the host printed so far.</summary>
        public string Output { get { lock (_out) return _out.ToString(); } }

        public void Send(params string[] lines) {
            lock (_process) foreach (var line in lines) _process.StandardInput.WriteLine(line);
        }

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Run(params string[] lines) {
            var from = Output.Length;
            Send(lines.Append("done").ToArray());
            return WaitFor("unknown command \"done\"", from).Substring(from);
        }

        /// <summary>Keeps the child running frames so that it handles its network traffic.</summary>
        public void Pump() => _pump = new Timer(_ => { try { Send("frame 2"); } catch (IOException) { } }, null, 0, 30);

        /// <summary>Runs frames while network messages keep coming.</summary>
        public void Drain() {
            while (!Run("wait 0.5").Contains("no message")) { }
        }

        /// <summary>Waits up to 30 s for the text after the given position of the output; returns the output.</summary>
        public string WaitFor(string text, int from = 0) {
            for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(20)) {
                var output = Output;
                if (output.IndexOf(text, from, StringComparison.Ordinal) >= 0) return output;
            }
            throw new TimeoutException($"no \"{text}\" in:\n{Output}");
        }

        public void Dispose() {
            _pump?.Dispose();
            try { _process.Kill(true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            _process.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
