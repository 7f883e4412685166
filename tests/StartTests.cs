using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

namespace PlayerMapLayers.Tests {
    public class StartTests {
        [Fact]
        public void ChainloaderStartsThePluginWhichPatchesAddsItsPartsAndUndoesThemOnDestroy() {
            GameObject host;
            using (var game = new Game()) {
                Assert.Matches(new Regex(@"Harmony patch groups: [1-9]\d* applied, 0 skipped\."), game.Log);
                Assert.Contains("Player Map Layers 0.3.32 loaded.", game.Log);
                host = Plugin.Instance.gameObject;
                Assert.NotNull(host.GetComponent<PlayerMapLayersUi>());
                Assert.NotNull(host.GetComponent<NavigationHud>());
                Assert.NotNull(host.GetComponent<HudLayoutEditor>());
                Assert.NotNull(host.GetComponent<HudStyleController>());
                Assert.NotNull(host.GetComponent<CharacterWindow>());
                Assert.NotNull(host.GetComponent<CraftingWindow>());
                Assert.NotNull(host.GetComponent<DangerPingHud>());
                Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));
                game.Run("frame 120");
                Assert.Empty(Engine.Errors);
            }
            Assert.False(host);
            Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void DedicatedServerStartsTheServerHalfOnly() {
            using var game = new Game(new SessionOptions { ServerPort = 0 });
            Assert.Contains("Harmony patch groups:", game.Log);
            Assert.Null(Plugin.Instance.GetComponent<PlayerMapLayersUi>());
            game.Run("frame 60");
            Assert.Empty(Engine.Errors);
        }
    }
}
