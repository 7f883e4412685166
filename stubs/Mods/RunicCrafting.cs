// Stand-in for the optional Runic Crafting plug-in: its on/off setting, its station check and its count of the materials stored near the station.
using System.Linq;
using BepInEx;
using RunicCrafting.Domain;
using UnityEngine;

namespace RunicCrafting {
    [BepInPlugin("chazman.RunicCrafting", "Runic Crafting", "1.0.0")]
    public class RunicCraftingPlugin : BaseUnityPlugin {
        void Awake() => Config.Bind("General", "Enabled", true, "Craft at stations with the materials stored near them.");
    }
}

namespace RunicCrafting.Domain {
    public enum NearbyCraftingFeatureState { Off, Storage }
}

namespace RunicCrafting.Integration {
    public static class CraftingRuntime {
        const float StorageRange = 20f;

        /// <summary>A requirement's item: carried by the player, in the chests within range of the player's station, and both.</summary>
        public static bool TryGetAvailabilityBreakdown(Player player, Recipe recipe, Piece.Requirement requirement, int quality, int multiplier,
            ref int carried, ref int stored, ref int total, ref NearbyCraftingFeatureState state) {
            var station = player ? player.GetCurrentCraftingStation() : null;
            if (!station || requirement?.m_resItem == null) return false;
            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            carried = player.GetInventory().CountItems(name);
            stored = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => Vector3.Distance(c.transform.position, station.transform.position) <= StorageRange)
                .Sum(c => c.GetInventory().CountItems(name));
            total = carried + stored;
            state = NearbyCraftingFeatureState.Storage;
            return true;
        }

        /// <summary>A station is usable while the player is within its range.</summary>
        public static bool CanUseStation(CraftingStation station, Player player, out string reason) {
            var usable = station && player && station.CheckUsable(player, false);
            reason = usable ? "" : "Too far from the station";
            return usable;
        }
    }
}
