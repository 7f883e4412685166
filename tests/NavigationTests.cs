/*
 * Exercises the navigation features in scripted game sessions: sharing pins through a server,
 * drawing other players' pins, the compass, clock and altimeter instruments, the personal GPS
 * route and its map line, the landmark pin palette, and keeping map input away from the plug-in's
 * panels. Input is scripted as game.Run commands in screen pixels, with world positions converted
 * through Px. Results are read from the lines game.Show lists, from the minimap's pins and from
 * the plug-in's static state. CompassRoute keeps static state across games, so sessions start
 * through Start, and one test runs a server and a second client as child processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PlayerMapLayers.Tests {
    public class NavigationTests {
        /// <summary>
        /// The port the child server listens on and both clients join.
        /// </summary>
        const int Port = 27310;
        /// <summary>Metres per screen pixel on the large map at its opening zoom (1800 px wide map image).</summary>
        const float Px = 0.1f * 2048 * 12 / 1800;

        /// <summary>Moves the pointer over a world point of the freshly opened large map.</summary>
        static string Over(float x, float z) => FormattableString.Invariant($"mouse {960 + x / Px:0} {540 - z / Px:0}");

        /// <summary>
        /// A press and release over a world point, followed by 30 frames for the map to act on it.
        /// </summary>
        static string[] Click(float x, float z) => new[] { Over(x, z), "down 0", "up 0", "frame 30" };

        /// <summary>Clicks, with the pointer, the last shown control or uGUI object whose line matches.</summary>
        static void Press(Game game, string text, int button = 0) {
            // Game.Drawn finds the rect of the last matching line in the show output, and the
            // click lands on its centre.
            game.Click(Game.Drawn(game.Show(), text).center, button);
            game.Run("frame 3");
        }

        /// <summary>A new game whose GPS route is opened afresh: the route's statics outlive the plug-in between games.</summary>
        static Game Start(SessionOptions options = null, string folder = null) {
            CompassRoute.Tick();
            return new Game(options, folder);
        }

        /// <summary>
        /// Every pin on the minimap, and the subset PinBridge marks as overlays, which are the
        /// remote pins drawn by the plug-in.
        /// </summary>
        static List<Minimap.PinData> Pins => Landmarks.Pins(Minimap.instance);
        static List<Minimap.PinData> Overlay => Pins.Where(PinBridge.IsOverlay).ToList();

        /// <summary>The screen rects of the shapes without text drawn last frame, which `show` only counts.</summary>
        static IEnumerable<Rect> Shapes() {
            // Reads a private instance field by name.
            object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
            // GuiDriver's private static _last holds the controls drawn in the previous frame.
            var last = (System.Collections.IEnumerable)typeof(Session).Assembly.GetType("StandIn.GuiDriver").GetField("_last", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Controls with empty text are the shapes; their Screen rect is returned.
            return last.Cast<object>().Where(c => (string)Field(c, "Text") == "").Select(c => (Rect)Field(c, "Screen"));
        }

        // J11 across processes: a dedicated server and Astrid run as children; this process is Bjorn.
        [Fact]
        public void TickedPinsSynchronizedByOnePlayerReachTheOthersAsHaloedTemporaryPinsThatTheFiltersHide() {
            // The server is started and pumped before Astrid joins, and Astrid waits until her
            // first receipt of zero shared pins.
            using var server = new Child($"--server {Port}");
            server.Pump();
            using var astrid = new Child($"--join {Port} --name Astrid");
            astrid.Pump();
            astrid.WaitFor("Received 0 explicitly shared pin(s)");
            // Astrid places three pins but ticks only Copper and Tin before synchronizing, so
            // Secret never leaves her client.
            astrid.Send("pin 30 20 Icon1 Copper", "pin -20 10 4722 Tin", "pin 40 -30 Icon2 Secret", "key M", "frame 5", "click Navigation", "frame 3",
                "click Sharing", "frame 3", "click Copper", "frame 2", "click Tin", "frame 2", "click Synchronize checked pins");
            // The server stores the two ticked pins in a single .pmp file.
            server.WaitFor("Stored 2 explicitly shared pin(s) for 'Astrid'.");
            Assert.Single(Directory.GetFiles(server.Folder, "*.pmp", SearchOption.AllDirectories));

            using var game = new Game(new SessionOptions { JoinPort = Port, Name = "Bjorn" });
            // Polls in half-second steps for up to 20 seconds until both remote pins arrive, then
            // runs 30 frames so they are drawn.
            for (var until = DateTime.UtcNow.AddSeconds(20); ClientState.RemotePins.Count < 2 && DateTime.UtcNow < until;) game.Run("wait 0.5");
            game.Run("frame 30");
            Assert.Equal(new[] { "Copper", "Tin" }, Overlay.Select(p => p.m_name).OrderBy(n => n));
            // Remote pins are never saved with the map.
            Assert.All(Overlay, p => Assert.False(p.m_save));
            var owner = ClientState.RemotePins[0];
            Assert.Equal("Astrid", owner.OwnerName);
            // The halo colour comes from ClientState.MapColor for the owner's id and colour,
            // parsed as an HTML colour.
            ColorUtility.TryParseHtmlString(ClientState.MapColor(owner.OwnerUuid, owner.OwnerColorHex), out var colour);
            Assert.All(Overlay, p => Assert.Equal(colour, p.m_iconElement.GetComponent<Outline>().effectColor));

            // The None filter hides all remote pins, Players shows them, clicking Astrid's entry
            // hides hers again and All brings them back.
            game.Run("key M", "frame 5", "click Navigation", "frame 3", "click Sharing", "frame 3", "click None", "frame 20");
            Assert.Empty(Overlay);
            game.Run("click Players", "frame 20");
            Assert.Equal(2, Overlay.Count);
            game.Run("click Astrid  [Compass]", "frame 20");
            Assert.Empty(Overlay);
            game.Run("click All", "frame 20");
            Assert.Equal(2, Overlay.Count);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void OnlyOwnSavedOrdinaryPinsAreShareableAndTheServerRefusesInvalidSetsKeepingTheStoredOne() {
            using var game = Start();
            // Two Copper pins 0.02 m apart, a death pin and a boss pin; with an unsaved pin and
            // one owned by player 42 added below, only a single Copper remains shareable.
            game.Run("pin 30 20 Icon1 Copper", "pin 30.02 20 Icon1 Copper", "pin 31 20 Death grave", "pin 32 20 Boss Elder");
            Minimap.instance.AddPin(new Vector3(5, 0, 5), Minimap.PinType.Icon2, "temporary", false, false, 0L, default);
            Minimap.instance.AddPin(new Vector3(6, 0, 6), Minimap.PinType.Icon2, "theirs", true, false, 42L, default);
            game.Run("key M", "frame 5", "click Navigation", "frame 2", "click Sharing", "frame 3");
            Assert.Equal(new[] { "Copper" }, ClientState.LocalPins.Select(p => p.Name));
            // Ticking Copper and synchronizing stores it, as PinStore.ReadAll shows.
            game.Run("click Copper", "frame 2", "click Synchronize checked pins", "frame 3");
            Assert.Equal(new[] { "Copper" }, PinStore.ReadAll().Select(p => p.Name));

            var good = ClientState.LocalPins[0];
            // Clones a known-good pin and changes one field, so each submission below carries
            // exactly one fault.
            SharedPin With(Action<SharedPin> change) { var pin = good.Clone(); change(pin); return pin; }
            // A NaN position, a forged id that fails the fingerprint and a type of 70000 are each
            // refused and logged; the type refusal is also reported back to the client.
            NetworkHub.SubmitPins(new[] { With(p => p.X = float.NaN) });
            NetworkHub.SubmitPins(new[] { With(p => p.PinId = "forged") });
            NetworkHub.SubmitPins(new[] { With(p => p.TypeValue = 70000) });
            Assert.Contains("Invalid shared-pin position.", game.Log);
            Assert.Contains("Shared-pin fingerprint mismatch.", game.Log);
            Assert.Contains("Invalid shared-pin type.", game.Log);
            Assert.Contains("Server rejected PlayerMapLayers request: Invalid shared-pin type.", game.Log);
            // 501 pins with distinct X values and empty ids exceed the set limit, and the client
            // status shows the too_many_pins text.
            NetworkHub.SubmitPins(Enumerable.Range(0, 501).Select(i => With(p => { p.X = i; p.PinId = ""; })));
            Assert.Equal(L10n.T("too_many_pins"), ClientState.Status);

            // A junk .pmp file beside the stored one is skipped with a log line and the stored
            // Copper is still read.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Directory.GetFiles(game.Folder, "*.pmp", SearchOption.AllDirectories)[0]), "bad.pmp"), "junk");
            Assert.Equal(new[] { "Copper" }, PinStore.ReadAll().Select(p => p.Name));
            Assert.Contains("Skipped invalid shared-pin file bad.pmp", game.Log);
        }

        [Fact]
        public void RemotePinsDrawWithTheirChosenIconNeverDuplicateOwnPinsFollowOwnerTogglesAndLeaveWithTheSharedMap() {
            using var game = Start();
            game.Run("pin 30 20 Icon1 Copper", "frame 10");
            // Builds a remote pin at y 34, z 20 whose id comes from PinIdentity.Create over its
            // type, name and position; display 0 leaves the display type name empty.
            SharedPin Remote(string owner, string name, float x, int type, int display = 0, bool mine = false) => new SharedPin {
                OwnerUuid = owner, OwnerName = owner, OwnerColorHex = "#E69F00", Name = name, X = x, Y = 34, Z = 20, TypeName = ((Minimap.PinType)type).ToString(),
                TypeValue = type, DisplayTypeName = display == 0 ? "" : "Shown", DisplayTypeValue = display, IsMine = mine,
                PinId = PinIdentity.Create(type, ((Minimap.PinType)type).ToString(), name, x, 20)
            };
            // u1's Copper lies on the local Copper, Vein asks for display type 4722, Odd for 9999,
            // and Mine is flagged as the local player's own.
            var remote = new[] {
                Remote("u1", "Copper", 30, 1), Remote("u1", "Vein", 10, 1, display: 4722), Remote("u2", "Odd", -10, 2, display: 9999),
                Remote("me", "Mine", 0, 3, mine: true)
            };
            remote[2].OwnerColorHex = "#56B4E9";
            remote[3].OwnerColorHex = "#CC79A7";
            ClientState.ReceivePins(remote);
            game.Run("frame 30");
            // Only Odd and Vein become overlays: Copper matches a local pin and Mine is the
            // player's own; Odd's unknown display type falls back to its own type Icon2.
            Assert.Equal(new[] { ("Odd", Minimap.PinType.Icon2), ("Vein", (Minimap.PinType)4722) },
                Overlay.Select(p => (p.m_name, p.m_type)).OrderBy(p => p.m_name));
            var copper = Pins.Single(p => p.m_name == "Copper");
            // The matched local Copper takes u1's halo colour #E69F00, i.e. 230/255 ≈ 0.902 and
            // 159/255 ≈ 0.624.
            Assert.Equal(new Color(0.902f, 0.624f, 0f, 1f), copper.m_iconElement.GetComponent<Outline>().effectColor, new ColorNear());
            // Refreshing the local list still yields only the own Copper; overlays are never
            // counted as local pins.
            ClientState.RefreshPins();
            Assert.Equal(new[] { "Copper" }, ClientState.LocalPins.Select(p => p.Name));

            ClientState.ReceivePins(remote);
            // Under SelectedPlayers, toggling u2 leaves only u1's Vein.
            ClientState.PinVisibility = RemotePinVisibility.SelectedPlayers;
            ClientState.TogglePinOwner("u2");
            game.Run("frame 30");
            Assert.Equal(new[] { "Vein" }, Overlay.Select(p => p.m_name));
            // With author halos off the overlay icon has no Outline component.
            ClientState.ShowAuthorPinHalos = false;
            game.Run("frame 2");
            Assert.False(Overlay[0].m_iconElement.GetComponent<Outline>());
            // Clearing the minimap's private m_showSharedMapData removes every overlay and leaves
            // the own Copper.
            typeof(Minimap).GetField("m_showSharedMapData", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Minimap.instance, false);
            game.Run("frame 30");
            Assert.Empty(Overlay);
            Assert.Single(Pins);
        }

        [Fact]
        public void CompassStripFollowsTheCameraAndShowsTheStopMarkerNameDistanceAndStep() {
            using var game = Start();
            // Ctrl-clicks build a route: the first click snaps to Home, the second makes a
            // waypoint at (-300, 300).
            game.Run("pin 200 -100 4726 Home", "key M", "frame 5", "hold LeftControl");
            game.Run(Click(200, -100));
            game.Run(Click(-300, 300));
            game.Run("release LeftControl", "key M", "frame 3");
            var shown = game.Show();
            // Facing north, "N" sits near the strip centre; Home lies √(200² + 100²) ≈ 224 m away
            // as stop 1 of 2.
            Assert.Matches("Label \"N\" \\(x 940", shown);
            foreach (var text in new[] { "Texture \"PML_base\"", "Label \"Home\"", "Label \"224 m\"", "Label \"1/2\"" }) Assert.Contains(text, shown);
            // Facing east and arriving at Home advances the route to the waypoint, stop 2 of 2.
            game.Run("aim 1000 0", "goto 200 -100", "frame 3");
            shown = game.Show();
            Assert.Matches("Label \"E\" \\(x 9[4-7]\\d", shown);
            foreach (var text in new[] { "Label \"◆\"", "Label \"Waypoint\"", "Label \"2/2\"" }) Assert.Contains(text, shown);
            // The stop behind turns the marker sideways at the strip's left end, on the strip.
            var strip = NavigationHud.InstrumentRect("compass");
            // A marker 9 px tall and under 1.1 px wide within 20 px of the strip's left end.
            Assert.Contains(Shapes(), r => Mathf.Abs(r.height - 9f) < .1f && r.width < 1.1f && strip.Contains(r.center) && r.center.x < strip.x + 20f);
            // The waypoint is √(500² + 400²) ≈ 640 m from Home, hence a distance in the 640s.
            Assert.Matches("Label \"64\\d m\"", shown);
            // Clearing the route removes the waypoint label within two frames.
            CompassRoute.Clear();
            game.Run("frame 2");
            Assert.DoesNotContain("Label \"Waypoint\"", game.Show());
        }

        [Fact]
        public void ClockIsAnAnalogDialOrADigitalReadoutByTheme() {
            using var game = Start();
            // The hand turns once a day around the dial's centre: down at midnight, up at noon.
            float Turn(string time) {
                // Sets the time, runs two frames and returns the show output.
                var shown = game.Run(time, "frame 2", "show");
                var dial = Game.Drawn(shown, "Texture \"PML_solar\"");
                var hand = Game.Drawn(shown, "Texture \"PML_clock_hand\"");
                // The hand must be much taller than wide and centred horizontally on the dial.
                Assert.True(hand.height > 3 * hand.width && Mathf.Abs(hand.center.x - dial.center.x) < 1f, shown);
                // Screen y grows downward, so a positive offset means the hand points down.
                return hand.center.y - dial.center.y;
            }
            Assert.True(Turn("time 0") > 10f);
            Assert.True(Turn("time 12") < -10f);
            // The Thor theme swaps the dial texture, and Compact shows 18.5 hours as "18:30" with
            // no hand.
            NavigationSettings.ClockTheme.Value = NavigationTheme.Thor;
            game.Run("frame 2");
            Assert.Contains("Texture \"PML_dial_thor\"", game.Show());
            NavigationSettings.ClockTheme.Value = NavigationTheme.Compact;
            game.Run("time 18.5", "frame 2");
            Assert.Contains("Label \"18:30\"", game.Show());
            Assert.DoesNotContain("PML_clock_hand", game.Show());
        }

        [Fact]
        public void AltimeterShowsHeightAboveTheWaterWithTheBiomeResourceListOrTiers() {
            using var game = Start();
            // The readout is the altitude less 30: 20 shows -10 m, 80 shows 50 m and 230 shows 200
            // m, each after 70 frames.
            game.Run("altitude 20", "frame 70");
            // The list view shows the height, an arrow and the biome's resources with their height
            // ranges.
            Assert.Matches("Label \"-10 m\"[\\s\\S]*Label \"↑\"[\\s\\S]*Label \"Flint\"[\\s\\S]*Label \"0–4 m\"", game.Show());
            game.Run("biome Mountain", "altitude 80", "frame 70");
            Assert.Matches("Label \"50 m\"[\\s\\S]*Label \"●\"[\\s\\S]*Label \"Obsidian\"[\\s\\S]*Label \"↑\"[\\s\\S]*Label \"Silver\"[\\s\\S]*Label \"Dragon eggs\"", game.Show());
            // The Tiers view names the tier reached and the one below; at 200 m there is no tier
            // above.
            NavigationSettings.AltimeterView.Value = AltitudeView.Tiers;
            game.Run("altitude 230", "frame 70");
            var tiers = game.Show();
            Assert.Contains("Label \"Altitude: Dragon eggs – 200 m\"", tiers);
            Assert.Contains("Label \"↓  Silver 70–160 m\"", tiers);
            Assert.DoesNotContain("↑  ", tiers);
            // With markers off only the height is shown.
            NavigationSettings.AltitudeMarkers.Value = false;
            game.Run("frame 70");
            Assert.Contains("Label \"Altitude: 200 m\"", game.Show());
        }

        [Fact]
        public void CtrlClicksBuildARouteSnappedToPinsThatTheGpsTabEditsAndArrivalAdvancesKeptPerWorldAndCharacter() {
            string folder;
            using (var game = Start()) {
                folder = game.Folder;
                // Four Ctrl-clicks: (204, -97) lies near Home and snaps to it as stop 2, the
                // others become waypoints.
                game.Run("pin 200 -100 4726 Home", "key M", "frame 5", "hold LeftControl");
                game.Run(Click(330, 0));
                game.Run(Click(204, -97));
                game.Run(Click(-300, 200));
                game.Run(Click(-300, -200));
                game.Run("release LeftControl", "click Navigation", "frame 3");
                Assert.Matches("▶ 1. Waypoint[\\s\\S]*2. Home[\\s\\S]*3. Waypoint[\\s\\S]*4. Waypoint", game.Show());
                // Moving the first stop down makes Home the current stop, at the pin's own
                // position rather than the clicked point.
                game.Run("click ↓", "frame 2");
                Assert.Matches("▶ 1. Home[\\s\\S]*2. Waypoint", game.Show());
                Assert.Equal(new Vector3(200, 0, -100), CompassRoute.Current.Value.Point);
                // Removing a stop with "×" leaves three.
                Press(game, "\"×\"");
                Assert.Equal(3, CompassRoute.Count);
                // A paused route has no current stop.
                game.Run("click Pause route", "frame 2");
                Assert.True(CompassRoute.Paused);
                Assert.Null(CompassRoute.Current);
                // After resuming, reaching Home advances to stop 2 of 3; skipping then sets the
                // zero-based next index to 2.
                game.Run("click Resume route", "frame 2", "goto 200 -100", "frame 2");
                Assert.Matches("GPS route  2/3", game.Show());
                game.Run("click Skip stop", "frame 2");
                Assert.Equal(2, CompassRoute.Next);
                // The route is saved per world under a file named after the player id.
                Assert.True(File.Exists(Path.Combine(LocalClientStorage.ClientWorldDirectory(), "route-" + Player.m_localPlayer.GetPlayerID() + ".dat")));
            }
            // A new session on the same folder reloads both the next index and the count.
            using (var again = Start(null, folder)) {
                again.Run("frame 3");
                Assert.Equal((2, 3), (CompassRoute.Next, CompassRoute.Count));
                again.Run("key M", "frame 3", "click Navigation", "frame 2", "click Clear route", "frame 2");
                Assert.Equal(0, CompassRoute.Count);
            }
            // Another character on the same world starts with an empty route.
            using (var other = Start(new SessionOptions { Name = "Astrid" }, folder)) {
                other.Run("frame 3");
                Assert.Equal(0, CompassRoute.Count);
            }
        }

        [Fact]
        public void RouteRulesLimitDuplicatesBackupsFinishedRoutesAndDestinationArrival() {
            string folder, file;
            using (var game = Start()) {
                folder = game.Folder;
                game.Run("frame 3");
                // 64 stops are accepted and the 65th is refused with a message.
                for (var i = 0; i < 64; i++) Assert.True(CompassRoute.Append(new Vector3(i * 10, 0, 500), -1, ""));
                Assert.False(CompassRoute.Append(new Vector3(0, 0, 900), -1, ""));
                Assert.Contains("The route already has 64 stops.", game.Run("messages"));
                CompassRoute.Clear();
                Assert.True(CompassRoute.Append(new Vector3(0, 0, 500), -1, "a"));
                // A stop 0.5 m from an existing one is refused as a duplicate.
                Assert.False(CompassRoute.Append(new Vector3(0.5f, 0, 500), -1, "twice"));
                Assert.True(CompassRoute.Append(new Vector3(0, 0, 600), -1, "b"));
                // Skipping moves next to 1, and removing stop 0 shifts it back to 0, now pointing
                // at "b".
                CompassRoute.Skip();
                CompassRoute.Remove(0);
                Assert.Equal((0, "b"), (CompassRoute.Next, CompassRoute.Current.Value.Name));
                Assert.True(CompassRoute.Append(new Vector3(0, 0, 700), -1, "c"));
                file = Path.Combine(LocalClientStorage.ClientWorldDirectory(), "route-" + Player.m_localPlayer.GetPlayerID() + ".dat");

                // Shift-clicking the Tarpit pin makes it the destination and pauses the route.
                game.Run("pin 100 20 4733 Tarpit", "key M", "frame 5", "hold LeftShift");
                game.Run(Click(100, 20));
                game.Run("release LeftShift", "key M", "frame 2");
                Assert.Equal("Tarpit", Landmarks.Destination.m_name);
                Assert.True(CompassRoute.Paused);
                // Arriving 5 m from the destination clears it.
                game.Run("goto 95 20", "frame 2");
                Assert.Null(Landmarks.Destination);
            }
            // An unreadable route file is reported in the log, yet the route still loads with its
            // two stops.
            File.WriteAllText(file, "broken");
            using (var game = Start(null, folder)) {
                game.Run("frame 3");
                Assert.Equal(2, CompassRoute.Count);
                Assert.Contains("Could not read the personal compass route", game.Log);
            }
            using (var writer = new BinaryWriter(File.Create(file))) {
                // A hand-written file holding one stop named "done" loads as an empty route.
                writer.Write(0x31524D50); writer.Write(1); writer.Write(1); writer.Write(false);
                writer.Write(1f); writer.Write(2f); writer.Write(-1); writer.Write("done");
            }
            using (var game = Start(null, folder)) {
                game.Run("frame 3");
                Assert.Equal(0, CompassRoute.Count);
            }
        }

        [Fact]
        public void HoldingAPinForTheSetTimeWithTheSetButtonFollowsItWithoutTheReleaseActingOnTheMap() {
            using var game = Start();
            // A 20-frame hold over Home does not start following, while a 40-frame hold does.
            game.Run("pin 200 -100 4726 Home", "pin -150 50 4728 Cave", "key M", "frame 5", Over(200, -100), "down 0", "frame 20", "up 0", "frame 2");
            Assert.Equal(0, CompassRoute.Count);
            game.Run("down 0", "frame 40", "up 0", "frame 2");
            Assert.Equal("Home", CompassRoute.Current.Value.Name);
            Assert.Contains("Following pin · Home", game.Run("messages"));
            // With the right button and one second set, a 70-frame left hold over Cave and a
            // 40-frame right hold both leave Home followed, and the Cave pin is gone afterwards.
            CompassRoute.FollowButton.Value = MapFollowButton.Right;
            CompassRoute.HoldSeconds.Value = 1f;
            game.Run(Over(-150, 50), "down 0", "frame 70", "up 0", "down 1", "frame 40", "up 1", "frame 2");
            Assert.Equal("Home", CompassRoute.Current.Value.Name);
            Assert.Null(Pins.Find(p => p.m_name == "Cave"));
            // A 70-frame right hold on a fresh Cave pin follows it, and the pin survives, so that
            // release did not act on the map.
            game.Run("pin -150 50 4728 Cave", "frame 2", "down 1", "frame 70", "up 1", "frame 2");
            Assert.Equal("Cave", CompassRoute.Current.Value.Name);
            Assert.NotNull(Pins.Find(p => p.m_name == "Cave"));
        }

        [Fact]
        public void RouteLineRunsToTheStopOnTheLargeMapAndMinimapWithItsDistanceColourWidthAndTransparency() {
            using var game = Start();
            game.Run("pin 200 -100 4726 Home", "key M", "frame 5", "hold LeftControl");
            game.Run(Click(200, -100));
            game.Run("release LeftControl", "frame 2");
            var map = Minimap.instance;
            Transform Route(RawImage image) => image.transform.Find("PML GPS route");
            Assert.True(Route(map.m_mapImageLarge).gameObject.activeSelf);
            Assert.Equal("224 m", Route(map.m_mapImageLarge).Find("Distance/Metres").GetComponent<TMPro.TMP_Text>().text);
            // Red at transparency 0.5 gives the line vertex 255 × 0.5 ≈ 128 alpha; vertex 0 keeps
            // its own fixed colour, and vertices 4 and 7 are 4 units apart.
            MapRouteStyle.ColorHex.Value = "#FF0000";
            MapRouteStyle.Width.Value = 4f;
            MapRouteStyle.Transparency.Value = 0.5f;
            game.Run("frame 2");
            var mesh = Route(map.m_mapImageLarge).GetComponent<CanvasRenderer>().vertices;
            Assert.Equal(new Color32(32, 34, 32, 75), mesh[0].color);
            Assert.Equal(new Color32(255, 0, 0, 128), mesh[4].color);
            Assert.Equal(4f, Vector3.Distance(mesh[4].position, mesh[7].position), 3);
            // A value that is not #RRGGBB falls back to (250, 237, 197) at the same alpha.
            MapRouteStyle.ColorHex.Value = "red";
            game.Run("frame 2");
            Assert.Equal(new Color32(250, 237, 197, 128), Route(map.m_mapImageLarge).GetComponent<CanvasRenderer>().vertices[4].color);
            // Full transparency hides the line.
            MapRouteStyle.Transparency.Value = 1f;
            game.Run("frame 2");
            Assert.False(Route(map.m_mapImageLarge).gameObject.activeSelf);

            // The minimap gets a route line only once MinimapLine is on; halfway there, √(100² +
            // 50²) ≈ 112 m.
            game.Run("key M", "frame 2");
            Assert.Null(Route(map.m_mapImageSmall));
            MapRouteStyle.Transparency.Value = 0f;
            MapRouteStyle.MinimapLine.Value = true;
            game.Run("goto 100 -50", "frame 2");
            Assert.Contains("small/map/PML GPS route/Distance/Metres \"112 m\"", game.Show());
        }

        [Fact]
        public void LandmarkSymbolsAreRegisteredPlacedFromThePaletteFilteredTargetedAndKeptOffTheTable() {
            using var game = Start();
            var map = Minimap.instance;
            // All 26 landmark types are registered as minimap icons with a sprite.
            Assert.Equal(26, Landmark.All.Length);
            Assert.All(Landmark.All, mark => Assert.True(map.m_icons.Exists(icon => icon.m_name == mark.Type && icon.m_icon)));
            // Group 1 of the palette lists the tar symbol but not the base one.
            game.Run("pin 100 20 4733 Tarpit", "pin 150 20 Icon0 Plain", "key M", "frame 5", "press PML Map pins/Group 1", "frame 2");
            Assert.Contains("Pin tar/Name \"Tar\"", game.Show());
            Assert.DoesNotContain("Pin base/Name", game.Show());
            game.Run("press Pin ore", "frame 2");
            // With the ore symbol chosen, a double click on the map and a typed name place a pin
            // of type 4722.
            game.Run(Over(-300, 100), "down 0", "up 0", "down 0", "up 0", "type Copper", "key Return", "frame 30");
            Assert.Equal((Minimap.PinType)4722, Pins.Single(p => p.m_name == "Copper").m_type);

            // Shift-clicking a landmark makes it the destination, while shift-clicking an ordinary
            // pin checks it.
            game.Run("hold LeftShift");
            game.Run(Click(100, 20));
            game.Run(Click(150, 20));
            game.Run("release LeftShift");
            Assert.Equal("Tarpit", Landmarks.Destination?.m_name);
            Assert.True(Pins.Single(p => p.m_name == "Plain").m_checked);

            // A right-click on the palette's tar entry hides every tar pin and greys that entry's
            // icon.
            Press(game, "Pin tar/Name", button: 1);
            Assert.False(Pins.Single(p => p.m_name == "Tarpit").m_uiElement);
            Assert.True(Pins.Single(p => p.m_name == "Plain").m_uiElement);
            var tar = UnityEngine.Object.FindObjectsByType<MapPinFilterClick>(FindObjectsSortMode.None).Single(f => f.name == "Pin tar");
            Assert.Equal(Color.gray, tar.transform.Find("Icon").GetComponent<Image>().color);

            // Writing to the map table stores only the ordinary pin; the landmark pins stay on the
            // map.
            game.Run("table write");
            var table = UnityEngine.Resources.FindObjectsOfTypeAll<MapTable>()[0].GetComponent<ZNetView>().GetZDO().GetByteArray("data");
            using var reader = new BinaryReader(new MemoryStream(table));
            // Skips a leading int and a length-prefixed byte block, then for each pin reads its
            // name and skips the next 25 bytes.
            reader.ReadInt32();
            reader.ReadBytes(reader.ReadInt32());
            var names = new List<string>();
            for (int i = 0, count = reader.ReadInt32(); i < count; i++) {
                names.Add(reader.ReadString());
                reader.ReadBytes(12 + 4 + 1 + 8);
            }
            Assert.Equal(new[] { "Plain" }, names);
            Assert.Equal(3, Pins.Count);
        }

        [Fact]
        public void ClicksAndDragsOverThePanelOrThePaletteDoNotReachTheMap() {
            using var game = Start();
            game.Run("key M", "frame 5", "click Navigation", "frame 3");
            // The plug-in's window rect, with a point 20 px in from its left edge and 8 px above
            // its bottom.
            var window = Game.Drawn(game.Show(), "Window of PlayerMapLayersUi");
            var inside = FormattableString.Invariant($"mouse {window.x + 20} {window.yMax - 8}");
            // A double click, two palette hint presses and a drag, all starting over the panel,
            // leave the map with no pins and no offset.
            game.Run(inside, "down 0", "up 0", "down 0", "up 0", "frame 30");
            Press(game, "PML Map pins/Hint");
            Press(game, "PML Map pins/Hint");
            game.Run("frame 30", inside, "down 0", "frame 2", "mouse 900 700", "frame 2", "up 0", "frame 30");
            Assert.Empty(Pins);
            Assert.Equal(Vector3.zero, Minimap.instance.m_mapOffset);
            // The same drag outside the panel pans the map, and a double click there adds a pin.
            game.Run("mouse 1300 900", "down 0", "frame 2", "mouse 1100 850", "frame 2", "up 0", "frame 30");
            Assert.NotEqual(Vector3.zero, Minimap.instance.m_mapOffset);
            game.Run("mouse 1180 760", "down 0", "up 0", "down 0", "up 0", "frame 2");
            Assert.Single(Pins);
        }

        /// <summary>
        /// Colours are equal when their channel differences add up to less than 0.01; every hash is
        /// 0, so Equals alone decides.
        /// </summary>
        sealed class ColorNear : IEqualityComparer<Color> {
            public bool Equals(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a) < 0.01f;
            public int GetHashCode(Color c) => 0;
        }
    }
}
