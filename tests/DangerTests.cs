/*
 * Tests for marking danger with two quick presses of the same Alt key. On a creature, the mark
 * draws a named triangle marker that follows it and plays a sound while Alt is held. When the
 * creature is out of sight the marker turns into a last-seen label, and later the creature's HUD
 * name returns. Aimed elsewhere, the mark places a ground label. Each test drives a Game session
 * with scripted commands, then reads what it drew as text. The network test also starts a server
 * and a second client as child processes and follows a mark from one player to another.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using StandIn;
using UnityEngine;
using Xunit;

namespace PlayerMapLayers.Tests {
    public class DangerTests {
        /// <summary>
        /// Label expected while the creature is marked; assertions check both that it appears and
        /// that it is absent.
        /// </summary>
        const string Marked = "Label \"Greyling\"";

        /// <summary>
        /// Single throws unless the scene holds exactly one non-player character, so every test
        /// here relies on there being one creature.
        /// </summary>
        static Character Creature => Character.GetAllCharacters().Single(c => !c.IsPlayer());

        /// <summary>
        /// Reads the x at which the named label was drawn, so the marker's screen position can be
        /// compared across frames.
        /// </summary>
        static float LabelX(string shown, string text) => Game.Drawn(shown, $"Label \"{text}\"").x;

        /// <summary>
        /// Two presses of the same Alt with no frame between them, then a read of the drawn output;
        /// used wherever a mark should be attempted.
        /// </summary>
        static string DoubleAlt(Game game) => game.Run("key LeftAlt", "key LeftAlt", "show");

        [Fact]
        public void DoubleAltOnTheCreatureMarksItWithNameAndSoundTracksItThenShowsLastSeen() {
            using var game = new Game();
            // Holding Alt after the second press keeps the sound playing, so it can be checked
            // before the release that completes the mark.
            game.Run("frame 10", "aim creature", "key LeftAlt", "hold LeftAlt");
            Assert.True(Plugin.Instance.GetComponent<AudioSource>().isPlaying);
            var shown = game.Run("release LeftAlt", "show");
            Assert.Contains("Texture \"PML_target_triangle\"", shown);
            Assert.Contains(Marked, shown);
            // The creature's own HUD name is hidden while the mark is shown; it comes back once
            // the mark ends.
            Assert.DoesNotContain("BaseHud(Clone)/Name", shown);

            var x = LabelX(shown, "Greyling");
            // A 2 unit move to the right must shift the label by more than 20 px within ten
            // frames, so the marker follows the creature rather than staying where it was placed.
            Creature.transform.position += Vector3.right * 2f;
            game.Run("frame 10");
            Assert.True(LabelX(game.Show(), "Greyling") > x + 20f);

            // Looking away for five frames and back gives the last-seen label; 200 frames later it
            // is gone and the HUD name is shown again.
            game.Run("aim 0 -50", "frame 5", "aim creature");
            Assert.Contains("Label \"Greyling · Last seen\"", game.Show());
            game.Run("frame 200");
            shown = game.Show();
            Assert.DoesNotContain("Greyling ·", shown);
            Assert.Contains("BaseHud(Clone)/Name \"Greyling\"", shown);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void MarkingNeedsAQuickPairOfTheSameAltAndASightLineAndGivesAStickOnTheGroundOrADiamond() {
            using var game = new Game();
            game.Run("frame 10", "aim creature");
            // Presses 30 frames apart are too slow, and a Left then Right Alt is not a pair;
            // neither one marks.
            Assert.DoesNotContain(Marked, game.Run("key LeftAlt", "frame 30", "key LeftAlt", "show"));
            Assert.DoesNotContain(Marked, game.Run("frame 30", "key LeftAlt", "key RightAlt", "show"));
            // A pair pressed while the large map is open does not mark, nor does a pair pressed
            // while DangerPings is off.
            game.Run("map large", "key LeftAlt", "key LeftAlt", "map small");
            Assert.DoesNotContain(Marked, game.Show());
            NavigationSettings.DangerPings.Value = false;
            game.Run("key LeftAlt", "key LeftAlt");
            NavigationSettings.DangerPings.Value = true;
            Assert.DoesNotContain(Marked, game.Run("frame 2", "show"));
            // Aimed at 30 150, the pair places no ground label. Aimed at 3 20 it places one, with
            // no target texture and no AudioSource added.
            game.Run("aim 30 150");
            Assert.DoesNotContain("Label \"Danger\"", DoubleAlt(game));

            game.Run("aim 3 20");
            var shown = DoubleAlt(game);
            Assert.Contains("Label \"Danger\"", shown);
            Assert.DoesNotContain("PML_target", shown);
            Assert.Null(Plugin.Instance.GetComponent<AudioSource>());

            // 450 frames pass before each new mark; the Diamond style swaps the triangle texture
            // for the diamond one.
            game.Run("frame 450", "aim creature");
            NavigationSettings.TargetStyle.Value = DangerTargetStyle.Diamond;
            shown = DoubleAlt(game);
            Assert.Contains("Texture \"PML_target_diamond\"", shown);
            Assert.DoesNotContain("PML_target_triangle", shown);

            // After four hits, the pair places neither a creature mark nor a ground label.
            game.Run("frame 450", "hit", "hit", "hit", "hit");
            shown = DoubleAlt(game);
            Assert.DoesNotContain("Label \"Danger\"", shown);
            Assert.DoesNotContain(Marked, shown);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheDedicatedServerRelaysAlertsToPlayersWithin100MetresWhoKeepOnePerAuthorUntilLastSeenExpiryOrDistance() {
            // The server, the child client and this session all use the same port.
            const int port = 27810;
            using var server = new Child($"--server {port}");
            Assert.Contains("Player Map Layers network RPCs registered.", server.Output);
            server.Send("wait 10");
            using var astrid = new Child($"--join {port} --name Astrid");
            Assert.Contains("connected to server on 127.0.0.1:27810 as Astrid", astrid.Output);
            server.Drain();
            Assert.Contains("peer connected: Astrid", server.Output);
            server.Send("wait 10");
            using var game = new Game(new SessionOptions { JoinPort = port, Name = "Bjorn" });
            Assert.Contains("connected to server on 127.0.0.1:27810 as Bjorn", game.Log);
            Assert.Contains("peer connected: Astrid", game.Log);
            // Bjorn stands at 5 -5, near Astrid, and both aim at the creature for 40 frames so
            // that each has it in view.
            game.Run("goto 5 -5", "aim creature", "frame 40");
            astrid.Run("aim creature", "frame 40");
            server.Drain();
            Assert.Contains("peer connected: Bjorn", server.Output);

            // Astrid marks, and Bjorn sees what the server relays; Astrid runs no frames in between.
            string Relayed(string aim, string mark) {
                Assert.Contains(mark, astrid.Run(aim, "key LeftAlt", "key LeftAlt", "show"));
                // Drain lets the server handle the relay before Bjorn's session waits for the
                // message and draws.
                server.Drain();
                return game.Run("wait 5", "frame 2", "show");
            }
            var shown = Relayed("aim creature", Marked);
            Assert.Contains(Marked, shown);
            Assert.Contains("Texture \"PML_target_triangle\"", shown);
            Assert.DoesNotContain("BaseHud(Clone)/Name", shown);
            // 45 frames after the relay, Bjorn's copy of the mark shows as last seen.
            Assert.Contains("Label \"Greyling · Last seen\"", game.Run("frame 45", "show"));
            // Her stick on the ground replaces her marker, and it expires.
            shown = Relayed("aim 3 20", "Label \"Danger\"");
            Assert.Contains("Label \"Danger\"", shown);
            Assert.DoesNotContain("Label \"Greyling", shown);
            Assert.DoesNotContain("Label \"Danger\"", game.Run("frame 420", "show"));
            // Walking more than 100 m from where she stood drops her alert, for good.
            Assert.Contains(Marked, Relayed("aim creature", Marked));
            // Walking to 0 -150 drops the relayed mark, and walking back to 5 -5 does not restore
            // it.
            Assert.DoesNotContain(Marked, game.Run("goto 0 -150", "frame 2", "show"));
            Assert.DoesNotContain(Marked, game.Run("goto 5 -5", "frame 2", "show"));

            // Farther than 100 m, the server sends nothing.
            game.Run("goto 300 0", "frame 40");
            server.Drain();
            Assert.Contains(Marked, astrid.Run("key LeftAlt", "key LeftAlt", "show"));
            server.Drain();
            // With Bjorn at 300 0, Astrid's new mark reaches him as no message at all.
            Assert.StartsWith("no message", game.Run("wait 2"));

            // The server and the receivers drop alerts that no client sends.
            Assert.True(DangerAlert.Valid(0, 7f, "") && DangerAlert.Valid(2, 3f, "x"));
            Assert.False(DangerAlert.Valid(0, 1f, "x") || DangerAlert.Valid(1, 1f, "") || DangerAlert.Valid(2, 3.5f, "x") ||
                         DangerAlert.Valid(1, 0f, "x") || DangerAlert.Valid(3, 1f, "x") || DangerAlert.Valid(1, 1f, new string('x', 65)));
            Assert.Empty(Engine.Errors);
        }
    }
}
