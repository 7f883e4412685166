/*
 * Exercises the exploration layer features end to end: previewing a cartography table, uploading
 * your own exploration when writing to a table, and the layers panel with its saved selection. It
 * also covers permanent import with undo, per-explorer tinting, and the dedicated server's
 * per-world storage and refusals. Helpers build synthetic exploration as discs of set cells on the
 * 2048×2048 grid and read the minimap's private explored arrays by reflection. They also inspect
 * the large map's fog texture and tint overlay. AddExplorer writes a peer straight into LayerStore
 * and asks for a fresh index so the client sees it. The server fact runs a separate client process
 * and polls it with Until.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PlayerMapLayers.Tests {
    public class LayersTests {
        /// <summary>
        /// The identifier under which the shared table preview is selected, like any player layer.
        /// </summary>
        const string Table = ClientState.TablePreviewUuid;

        /// <summary>The map cell under a world point (12 m cells, 2048 a side).</summary>
        static int Cell(float x, float z) => (int)(z / 12f + 1024f) * 2048 + (int)(x / 12f + 1024f);

        /// <summary>
        /// Samples every 6 m, half a cell, so every cell the disc reaches gets at least one sample;
        /// the result uses the same indexing as the minimap's arrays.
        /// </summary>
        static BitArray Disc(float x, float z, float radius) {
            var bits = new BitArray(2048 * 2048);
            for (var dz = -radius; dz <= radius; dz += 6f)
                for (var dx = -radius; dx <= radius; dx += 6f)
                    if (dx * dx + dz * dz <= radius * radius) bits[Cell(x + dx, z + dz)] = true;
            return bits;
        }

        /// <summary>
        /// Reads the private fields of the live minimap: m_exploredOthers for the shared table map
        /// and m_explored for the player's own. Callers get the array itself, so later reads see
        /// later changes.
        /// </summary>
        static BitArray Explored(bool shared) => (BitArray)typeof(Minimap)
            .GetField(shared ? "m_exploredOthers" : "m_explored", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .GetValue(Minimap.instance);

        static int Count(bool shared) => ExplorationLayerData.CountExplored(Explored(shared));

        /// <summary>
        /// While a preview is shown the material carries a texture named PML_LargeMapPreview. In
        /// its red channel, 0 marks a revealed cell and 255 a hidden one, indexed by Cell.
        /// </summary>
        static Texture2D Fog() => (Texture2D)Minimap.instance.m_mapImageLarge.material.GetTexture("_FogTex");

        static Color32[] Tint() {
            var overlay = Minimap.instance.m_mapImageLarge.transform.Find("PlayerMapLayers_ExplorationTint");
            // Null when the tint overlay does not exist, which is how the tint-disabled case is
            // detected.
            return overlay ? ((Texture2D)overlay.GetComponent<RawImage>().texture).GetPixels32() : null;
        }

        /// <summary>
        /// Layer reads the client's received descriptors and Stored reads the server's store; both
        /// throw unless exactly one matches the name.
        /// </summary>
        static LayerDescriptor Layer(string name) => ClientState.Descriptors.Single(d => d.CharacterName == name);

        static LayerDescriptor Stored(string name) => LayerStore.List().Single(d => d.CharacterName == name);

        /// <summary>Stores a layer for another account (an unknown peer) on this process's server and has the index sent again.</summary>
        static void AddExplorer(long peer, string name, string color, float x, float z, float radius) {
            // Every stored peer gets the emblem Wolf, which is why these layers appear as "[Wolf]"
            // in the panel.
            LayerStore.Upsert(peer, name, color, "Wolf", ExplorationLayerData.Encode(Disc(x, z, radius)));
            NetworkHub.RequestIndex();
        }

        static string Selection(Game game) =>
            File.ReadAllText(Directory.GetFiles(game.Folder, "last-selection-v1_*.txt", SearchOption.AllDirectories).Single());

        static void OpenExplorationTab(Game game) =>
            game.Run("key M", "frame 2", "click Navigation", "frame 2", "click Exploration", "frame 2");

        [Fact]
        public void J5_ReadingTheTablePreviewsItsExplorationOnTheExplorationTabWithoutChangingTheMap() {
            using (var game = new Game()) {
                // The table holds only the area around 0,0, because the 2000,0 area is explored
                // after the write. The preview reveals 0,0 but leaves 2000,0 hidden, so it shows
                // the table alone and not the player's own map.
                game.Run("explore 0 0 300", "table write", "goto 2000 0", "explore 2000 0 200");
                var own = Count(false);
                Assert.Contains("read the cartography table", game.Run("table read", "frame 2"));
                // Neither the own nor the shared explored array changes while previewing.
                Assert.Equal(own, Count(false));
                Assert.Equal(0, Count(true));
                Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
                var show = game.Show();
                Assert.Contains("Toggle \"Exploration\" on", show);
                Assert.Contains("Toggle \"Shared table exploration  [Compass]\" on", show);
                Assert.Contains("Temporary preview active. Your map has not been changed.", show);
                Assert.Equal("PML_LargeMapPreview", Fog().name);
                Assert.Equal(0, Fog().GetPixels32()[Cell(0, 0)].r);
                Assert.Equal(255, Fog().GetPixels32()[Cell(2000, 0)].r);
                Assert.Empty(Engine.Errors);
            }
            // Without the preview, the game's own read merges the table into the shared map.
            using (var game = new Game()) {
                Plugin.PreviewBeforeImport.Value = false;
                game.Run("explore 0 0 300", "table write", "table read", "frame 2");
                // The table held exactly the own exploration, so once merged the shared count
                // equals the own count, and no panel opens.
                Assert.Equal(Count(false), Count(true));
                Assert.False(ClientState.IsOpen);
            }
        }

        [Fact]
        public void J6_WritingToTheTableUploadsOwnExplorationAndTheServerSendsItsIndex() {
            using (var game = new Game()) {
                game.Run("explore 0 0 300", "table write");
                // The write stores revision 1 with the same cell count as the own map. The
                // fingerprint matches what the client later receives in the index.
                var stored = Stored("Ragnar");
                Assert.Equal(1, stored.Revision);
                var layer = LayerStore.Get(stored.AccountUuid);
                Assert.Equal(Count(false), ExplorationLayerData.CountExplored(layer.MapData));
                Assert.Equal(stored.Fingerprint, Layer("Ragnar").Fingerprint);
                Assert.Contains("Accepted player layer for 'Ragnar' revision 1", game.Log);
            }
            using (var game = new Game()) {
                // With uploads off, writing to the table stores nothing on the server.
                Plugin.UploadOnCartographyWrite.Value = false;
                game.Run("explore 0 0 300", "table write");
                Assert.Empty(LayerStore.List());
            }
        }

        [Fact]
        public void J7_MapKeyOpensTheNavigationButtonAndTheLayersPanel() {
            using var game = new Game();
            game.Run("explore 0 0 300", "table write", "table read", "key M", "frame 2", "goto 2000 0", "explore 2000 0 200");
            AddExplorer(42, "Bjorn", "#D55E00", -2000, 0, 200);
            // After the first preview has been closed, the map key shows only the Navigation
            // button, not the layers window, and every layer starts deselected.
            var compact = game.Run("key M", "frame 2", "show");
            Assert.Contains("Button \"Navigation\"", compact);
            Assert.DoesNotContain("Window of PlayerMapLayersUi", compact);
            game.Run("click Navigation", "frame 2", "click Exploration", "frame 2");
            var show = game.Show();
            Assert.Contains("Toggle \"Shared table exploration  [Compass]\" off", show);
            Assert.Contains("Toggle \"Ragnar  [Compass]\" off", show);
            Assert.Contains("Toggle \"Bjorn  [Wolf]\" off", show);
            Assert.Contains("Button \"Me + table\"", show);

            // Me + table selects the own layer and the table. 2000,0 is revealed and Bjorn's area
            // at -2000,0 stays hidden until Bjorn is selected; throughout, the shared array stays
            // empty.
            game.Run("click Me + table", "frame 2");
            Assert.True(ClientState.IsSelected(Layer("Ragnar").AccountUuid) && ClientState.IsSelected(Table));
            Assert.Equal(0, Fog().GetPixels32()[Cell(2000, 0)].r);
            Assert.Equal(255, Fog().GetPixels32()[Cell(-2000, 0)].r);

            game.Run("click Bjorn  [Wolf]", "frame 2");
            Assert.Equal(0, Fog().GetPixels32()[Cell(-2000, 0)].r);
            Assert.Contains("Temporary preview active.", game.Show());
            Assert.Equal(0, Count(true));

            // Selecting none restores the game's own fog texture.
            game.Run("click None", "frame 2");
            Assert.Equal(0, ClientState.SelectedLayerCount);
            Assert.NotEqual("PML_LargeMapPreview", Fog().name);
            Assert.Contains("Normal map restored. No layer is selected.", game.Show());

            // All selects three layers: the table, Ragnar and Bjorn.
            game.Run("click All", "frame 2");
            Assert.Equal(3, ClientState.SelectedLayerCount);

            // Solo keeps one layer; the choice is saved and comes back when the map opens again.
            var y = Game.Drawn(game.Show(), "Toggle \"Bjorn").y + 10f;
            game.Run($"mouse 395 {y}", "down 0", "up 0", "frame 2");
            Assert.Equal(1, ClientState.SelectedLayerCount);
            Assert.True(ClientState.IsSelected(Layer("Bjorn").AccountUuid));
            // The saved selection file holds just the selected account UUID, and reopening the map
            // restores that choice.
            Assert.Equal(Layer("Bjorn").AccountUuid, Selection(game).Trim());
            game.Run("key M", "frame 2");
            Assert.False(ClientState.IsOpen);
            OpenExplorationTab(game);
            Assert.Contains("Toggle \"Bjorn  [Wolf]\" on", game.Show());
            Assert.Contains("Toggle \"Ragnar  [Compass]\" off", game.Show());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void J7_ImportIsPermanentAndUndoRestoresTheMap() {
            using var game = new Game();
            game.Run("explore 0 0 300", "table write", "goto 2000 0", "explore 2000 0 200");
            AddExplorer(42, "Bjorn", "#D55E00", -2000, 0, 200);
            // All three layers are selected before the permanent import panel is expanded.
            game.Run("table read", "frame 2", "click All", "frame 2", "click ▶  Permanent import", "frame 2");
            var own = Count(false);
            game.Run("click Import selected discoveries", "frame 2");
            Assert.Contains("Selected layers applied. An undo point was created.", game.Show());
            // Importing writes only into the shared array. It gains 0,0 and Bjorn's -2000,0, but
            // not 2000,0, and the own map is unchanged.
            Assert.Equal(own, Count(false));
            var shared = Explored(true);
            Assert.True(shared[Cell(0, 0)] && shared[Cell(-2000, 0)] && !shared[Cell(2000, 0)]);
            var imports = Directory.GetFiles(game.Folder, "imports_v4_*.txt", SearchOption.AllDirectories).Single();
            // Each applied layer is recorded as UUID|revision|fingerprint|..., here with revision
            // 1.
            Assert.StartsWith(Layer("Bjorn").AccountUuid + "|1|" + Layer("Bjorn").Fingerprint + "|", File.ReadAllText(imports));

            // An import that adds nothing keeps the earlier undo point.
            game.Run("click Import selected discoveries", "frame 2");
            Assert.Contains("Nothing new was imported", game.Show());
            // Undo empties the shared array again, leaves the own map alone and leaves nothing
            // further to undo.
            game.Run("click Undo last import", "frame 2");
            Assert.Contains("Last import undone.", game.Show());
            Assert.Equal(0, Count(true));
            Assert.Equal(own, Count(false));
            Assert.False(ClientState.CanUndo);
            // The undone layer is no longer recorded as applied.
            Assert.Equal("", File.ReadAllText(imports));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void J9_EachSelectedExplorerIsTintedInTheirColourAndTheSettingsApply() {
            using var game = new Game();
            // Saturation 1 keeps each explorer's colour as given, so the checks can compare
            // against the exact colours within one step of rounding.
            Plugin.ExplorationTintSaturation.Value = 1f;
            game.Run("explore 0 0 300", "table write", "table read", "frame 2");
            var table = Tint()[Cell(0, 0)];
            Assert.Equal((Color32)new Color(0xB0 / 255f, 0xBE / 255f, 0xC5 / 255f), new Color32(table.r, table.g, table.b, 255), new Near());
            // Opacity 0.03 gives alpha Math.Round(7.65) = 8; opacity 0.1 gives Math.Round(25.5) =
            // 26, which rounds half to even.
            Assert.Equal(Math.Round(0.03 * 255), table.a);
            Plugin.SharedTableTintOpacity.Value = 0.1f;
            ClientState.RefreshExplorationTint();
            Assert.Equal(Math.Round(0.1 * 255), Tint()[Cell(0, 0)].a);

            AddExplorer(42, "Bjorn", "#D55E00", 500, 0, 300);
            game.Run("click All", "frame 2");
            var tint = Tint();
            ColorUtility.TryParseHtmlString(Layer("Ragnar").ColorHex, out var ragnar);
            // Ragnar's disc around 0,0 and Bjorn's around 500,0 overlap between 200 and 300 m. The
            // cell at -250 shows only Ragnar, at alpha Math.Round(45.9) = 46, and the cell at 750
            // shows only Bjorn's orange. The cell at 250 gets the fixed overlap colour, and 2000
            // is untinted.
            Assert.Equal((Color32)ragnar, WithAlpha(tint[Cell(-250, 0)], 255), new Near());
            Assert.Equal(Math.Round(0.18 * 255), tint[Cell(-250, 0)].a);
            Assert.Equal(new Color32(0xD5, 0x5E, 0x00, 255), WithAlpha(tint[Cell(750, 0)], 255), new Near());
            Assert.Equal(new Color32(220, 225, 230, 4), tint[Cell(250, 0)]);
            Assert.Equal(0, tint[Cell(2000, 0)].a);

            Plugin.ExplorationTintSaturation.Value = 2f;
            Plugin.OverlapTintOpacity.Value = 0.1f;
            ClientState.RefreshExplorationTint();
            tint = Tint();
            // Saturation 2 pushes Bjorn's green channel more than 10 below 0x5E, and the overlap
            // opacity of 0.1 gives alpha 26.
            Assert.True(tint[Cell(750, 0)].g < 0x5E - 10);
            Assert.Equal(Math.Round(0.1 * 255), tint[Cell(250, 0)].a);

            // With tinting off, the overlay object is removed, not left transparent.
            Plugin.ExplorationTintEnabled.Value = false;
            ClientState.RefreshExplorationTint();
            game.Run("frame 2");
            Assert.Null(Tint());
            Assert.Empty(Engine.Errors);
        }

        static Color32 WithAlpha(Color32 c, byte a) { c.a = a; return c; }

        /// <summary>
        /// Allows one step of difference in each colour channel to absorb rounding, but requires
        /// alpha to match exactly. The constant hash keeps any hashing path consistent with this
        /// loose Equals.
        /// </summary>
        sealed class Near : System.Collections.Generic.IEqualityComparer<Color32> {
            public bool Equals(Color32 a, Color32 b) => Math.Abs(a.r - b.r) <= 1 && Math.Abs(a.g - b.g) <= 1 && Math.Abs(a.b - b.b) <= 1 && a.a == b.a;
            public int GetHashCode(Color32 c) => 0;
        }

        /// <summary>Runs the server's frames (and has the client run its own) until the condition holds.</summary>
        static void Until(Game server, Child client, Func<bool> condition, string what, bool serverRuns = true) {
            // Fails after 60 seconds and includes the client's output in the message. Each round
            // the client runs 3 frames, and the server either waits 0.1 s or, when serverRuns is
            // false, is held still so that only the client makes progress.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!condition()) {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what + "\n" + client.Output);
                client.Send("frame 3");
                if (serverRuns) server.Run("wait 0.1");
                else System.Threading.Thread.Sleep(100);
            }
        }

        [Fact]
        public void J8_J10_DedicatedServerStoresEachAccountsLayerPerWorldDecidesItsIdentityAndRefusesOversizeOrUnknownLayers() {
            string folder;
            using (var server = new Game(new SessionOptions { ServerPort = 27210 })) {
                folder = server.Folder;
                using var client = new Child("--join 27210 --name Astrid");
                // The join is complete once the client reports an index with 0 layers; after the
                // write it reports 1.
                Until(server, client, () => client.Output.Contains("Received the server layer index with 0"), "the client's join");

                client.Send("explore 0 0 300", "table write");
                Until(server, client, () => client.Output.Contains("Received the server layer index with 1"), "the index after the write");
                Assert.Equal(1, Stored("Astrid").Revision);
                Assert.Equal(1961, ExplorationLayerData.CountExplored(LayerStore.Get(Stored("Astrid").AccountUuid).MapData));
                // Another account gets its own layer and colour; the same map again is no new revision.
                AddExplorer(42, "Bjorn", "", -2000, 0, 200);
                Assert.NotEqual(Stored("Astrid").ColorHex, Stored("Bjorn").ColorHex);
                client.Send("table write");
                Until(server, client, () => client.Output.Contains("Received the server layer index with 2"), "the index after the same write");
                Assert.Equal(1, Stored("Astrid").Revision);
                client.Send("explore 600 0 100", "table write");
                Until(server, client, () => Stored("Astrid").Revision == 2, "the second revision");

                Plugin.AllowIdentityChanges.Value = false;
                var preferences = Game.Preferences(client.Folder);
                client.Send("key M", "frame 2", "click Navigation", "frame 2", "click Settings", "frame 2", "click Map and pins   ›", "frame 2",
                    "click ▶  My identity", "frame 2", "click Green", "frame 2");
                // With identity changes refused, the server is held still first, so the client's
                // local choice of green can be seen in its preferences. Once the server runs, the
                // stored colour #56B4E9 comes back.
                Until(server, client, () => File.ReadAllText(preferences).Contains("PreferredColor = #009E73"), "the colour choice", false);
                Until(server, client, () => File.ReadAllText(preferences).Contains("PreferredColor = #56B4E9"), "the refused colour");
                Assert.Equal("#56B4E9", Stored("Astrid").ColorHex);
                Plugin.AllowIdentityChanges.Value = true;
                // Once changes are allowed, choosing Orange and pressing > leave the server
                // storing #E69F00 with Raven, and the client keeps both in its preferences.
                client.Send("click Orange", "frame 2", "click >", "frame 2");
                Until(server, client, () => (Stored("Astrid").ColorHex, Stored("Astrid").Emblem) == ("#E69F00", "Raven"), "the accepted colour and emblem");
                Until(server, client, () => File.ReadAllText(preferences).Contains("PreferredEmblem = Raven"), "the client keeping them");
                Assert.Contains("PreferredColor = #E69F00", File.ReadAllText(preferences));
                Assert.Contains("Button \"✓ Orange\"", client.Run("show"));

                // A layer the server lost is refused by name.
                File.Delete(Directory.GetFiles(folder, Stored("Bjorn").AccountUuid + ".pml", SearchOption.AllDirectories).Single());
                client.Send("click Exploration", "frame 2", "click Bjorn  [Wolf]", "frame 2");
                Until(server, client, () => client.Output.Contains("Server rejected PlayerMapLayers request: Layer not found."), "the unknown layer");
                Assert.Contains("Server rejected the request · Layer not found.", client.Run("frame 2", "show"));

                // Past the server's size limit the server refuses; past the client's own, it is not sent.
                Plugin.MaximumLayerSizeKb.Value = 512;
                client.Send("table write");
                Until(server, client, () => client.Output.Contains("Server rejected PlayerMapLayers request: Invalid uncompressed layer length"), "the refusal");
                Plugin.MaximumLayerSizeKb.Value = 4096;
                Assert.Contains("Layer exceeds the server size limit.", client.Run("config [Server] MaximumLayerSizeKb = 512", "table write", "frame 2", "show"));
                Assert.Empty(Engine.Errors);
            }
            // Another world keeps its own layers.
            using (new Game(new SessionOptions { ServerPort = 27210, World = "Other" }, folder))
                Assert.Empty(LayerStore.List());
        }
    }
}
