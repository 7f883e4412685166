// Stand-in for the optional BetterMap plug-in: its pin categories, their pin types and the map icons it adds for them.
using System;
using BepInEx;
using BetterMap.Scripts.Pins;
using UnityEngine;

namespace BetterMap.Scripts.Pins {
    public enum PinCategory { Ore, Loot, Forage, Dungeon, Spawner, Vegvisir, Beehive, Tar, Sap }

    public static class PinLegend {
        /// <summary>Each category's pin type, past the game's own types.</summary>
        public static Minimap.PinType TypeOf(PinCategory category) => (Minimap.PinType)(200 + (int)category);
    }

    public static class PortalPins {
        public static Minimap.PinType PinType => (Minimap.PinType)220;
    }
}

namespace BetterMap {
    [BepInPlugin("xtav1m.BetterMap", "BetterMap", "1.0.0")]
    public class BetterMapPlugin : BaseUnityPlugin {
        /// <summary>Gives the map an icon for each category and for portals, once per map.</summary>
        void Update() {
            var map = Minimap.instance;
            if (!map || map.m_icons.Exists(icon => icon.m_name == PortalPins.PinType)) return;
            foreach (PinCategory category in Enum.GetValues(typeof(PinCategory))) Add(map, PinLegend.TypeOf(category), category.ToString());
            Add(map, PortalPins.PinType, "Portal");
        }

        static void Add(Minimap map, Minimap.PinType type, string name) {
            // A transparent sprite named like the category.
            map.m_icons.Add(new Minimap.SpriteData { m_name = type, m_icon = StandIn.GameUi.Art(name, new Color32(0, 0, 0, 0)) });
        }
    }
}
