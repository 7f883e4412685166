// Stand-in for the game's world: the scene the host builds (player, map, HUD, inventory, table, workbench, chest, creature) and the game commands.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn {
    public static partial class World {
        static readonly string[] Own = {
            "goto X Z", "where", "biome NAME", "altitude Y", "time H", "explore X Z R", "explored", "pin X Z TYPE NAME", "unpin NAME", "pins",
            "map small|large", "table read|write", "use workbench|chest", "inventory", "give ITEM N", "chest ITEM N", "equip ITEM", "unequip ITEM",
            "eat ITEM", "effect NAME", "damage N", "hit", "aim X Z|creature", "language NAME", "peers", "wait [SECONDS]"
        };

        /// <summary>The game commands, for the host's help.</summary>
        public static readonly string[] Commands = Own.Concat(GameUi.Commands).ToArray();

        static GameObject s_world;
        static CraftingStation s_workbench;
        static Container s_chest;
        static MapTable s_table;
        static Character s_creature;

        /// <summary>Builds the scene after the Chainloader has run: network, game data, camera, player, places, GUI and map.</summary>
        public static void Build(SessionOptions options) {
            Network.Start(options);
            Localization.Reset();
            s_world = new GameObject("_World", typeof(EnvMan), typeof(ZoneSystem));
            BuildObjectDB(s_world);
            ZNetScene.instance.m_prefabs.Add(Prefab("Player", typeof(Player)));
            var camera = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera)) { tag = "MainCamera" };
            camera.transform.position = new Vector3(0f, 40f, -4f);
            if (!options.Dedicated) BuildPlayer(options);
            BuildPlaces();
            if (options.Dedicated) return;
            GameUi.Build(options);
            BuildMinimap();
        }

        /// <summary>Runs a game command, then one frame when it changed the world (so the HUD shows it); null when it is not one.</summary>
        public static string Run(string command, string[] args) {
            try {
                var done = Play(command, args);
                if (done != null && !(command is "where" or "explored" or "pins" or "inventory")) Engine.Frame();
                return done ?? GameUi.Run(command, args) ?? Network.Run(command, args);
            } catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException) {
                return $"{command}: {e.Message} (help lists the commands)";
            }
        }

        static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#}, {2:0.#})", v.x, v.y, v.z);

        static string L(string text) => Localization.instance.Localize(text);

        static string Play(string command, string[] args) {
            var player = Player.m_localPlayer;
            var map = Minimap.instance;
            var needsPlayer = command is "goto" or "where" or "biome" or "altitude" or "explore" or "explored" or "pin" or "unpin" or "pins" or "map" or "table"
                or "use" or "inventory" or "give" or "equip" or "unequip" or "eat" or "effect" or "damage" or "hit" or "aim";
            if (needsPlayer && (!player || !map)) return "no player here (a dedicated server)";
            switch (command) {
                case "goto":
                    player.transform.position = OnGround(new Vector3(F(args[0]), 0f, F(args[1])));
                    return Where(player);
                case "where":
                    return Where(player);
                case "biome": {
                    var biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), args[0], true);
                    var spot = new[] { 0f, 2500f, 5500f, 8500f, 11000f }
                        .SelectMany(d => Enumerable.Range(0, 8).Select(i => new Vector3(d * Mathf.Cos(i * Mathf.PI / 4f), 0f, d * Mathf.Sin(i * Mathf.PI / 4f))))
                        .Where(p => Heightmap.FindBiome(p) == biome).Cast<Vector3?>().FirstOrDefault();
                    if (spot == null) return $"no {biome} in this world";
                    player.transform.position = OnGround(spot.Value);
                    return Where(player);
                }
                case "altitude": {
                    var p = player.transform.position;
                    player.transform.position = new Vector3(p.x, F(args[0]), p.z);
                    return Where(player) + string.Format(CultureInfo.InvariantCulture, ", {0:0.#} m above the water", player.transform.position.y - ZoneSystem.instance.m_waterLevel);
                }
                case "time": {
                    var env = EnvMan.instance;
                    env.SetTimeOfDay(env.GetDay(), F(args[0]));
                    var hours = env.GetDayFraction() * 24f;
                    return $"day {env.GetDay()}, {(int)hours:00}:{(int)(hours % 1f * 60f):00} ({(env.IsDay() ? "day" : "night")})";
                }
                case "explore":
                    var added = map.Explore(new Vector3(F(args[0]), 0f, F(args[1])), F(args[2]));
                    return (added ? "explored new ground; " : "nothing new; ") + Explored(map);
                case "explored":
                    return Explored(map);
                case "pin": {
                    var type = (Minimap.PinType)(int.TryParse(args[2], out var number) ? number : (int)Enum.Parse(typeof(Minimap.PinType), args[2], true));
                    var position = OnGround(new Vector3(F(args[0]), 0f, F(args[1])));
                    var pin = map.AddPin(position, type, string.Join(" ", args.Skip(3)), true, false, 0L, default);
                    return $"pin \"{pin.m_name}\" ({pin.m_type}) at {V(pin.m_pos)}";
                }
                case "unpin": {
                    var pin = map.GetPins().FirstOrDefault(p => p.m_name == string.Join(" ", args));
                    if (pin == null) return "no such pin";
                    map.RemovePin(pin);
                    return $"removed pin \"{pin.m_name}\"";
                }
                case "pins":
                    return map.GetPins().Count == 0 ? "no pins" : string.Join("\n", map.GetPins().Select(p =>
                        $"{p.m_type} \"{p.m_name}\" at {V(p.m_pos)}{(p.m_save ? "" : " (temporary)")}{(p.m_checked ? " (checked)" : "")}{(p.m_ownerID != 0L ? " owner " + p.m_ownerID : "")}"));
                case "map":
                    map.SetMapMode(args.Length > 0 && args[0] == "small" ? Minimap.MapMode.Small : Minimap.MapMode.Large);
                    return "map " + map.m_mode.ToString().ToLowerInvariant();
                case "table":
                    var write = args.Length > 0 && args[0] == "write";
                    var used = (write ? s_table.m_writeSwitch : s_table.m_readSwitch).Interact(player, false, false);
                    return (write ? "wrote to" : "read") + " the cartography table" + (used ? "; " + Explored(map) : ": nothing happened");
                case "use":
                    if (args.Length > 0 && args[0] == "chest") {
                        s_chest.GetComponent<ZNetView>().ClaimOwnership();
                        InventoryGui.instance.Show(s_chest);
                        return $"opened the chest: {Items(s_chest.GetInventory())}";
                    }
                    player.SetCraftingStation(s_workbench);
                    InventoryGui.instance.Show(null);
                    return "at the workbench, inventory open";
                case "inventory":
                    return Items(player.GetInventory());
                case "give":
                case "chest": {
                    var inventory = command == "give" ? player?.GetInventory() : s_chest.GetInventory();
                    var name = ObjectDB.instance.m_items.Select(i => i.name).FirstOrDefault(n => n.Equals(args[0], StringComparison.OrdinalIgnoreCase));
                    if (inventory == null || name == null) return $"no item {args[0]}";
                    if (command == "chest") s_chest.GetComponent<ZNetView>().ClaimOwnership();
                    var item = Give(inventory, name, args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 1);
                    return item == null ? "no room" : $"{(command == "give" ? "bag" : "chest")}: {Items(inventory)}";
                }
                case "equip":
                case "unequip": {
                    var item = Find(player, args[0]);
                    if (item == null) return $"no {args[0]} in the bag";
                    if (command == "equip") player.EquipItem(item); else player.UnequipItem(item);
                    return $"{L(item.m_shared.m_name)} {(player.IsItemEquiped(item) ? "equipped" : "not equipped")}";
                }
                case "eat": {
                    var item = Find(player, args[0]);
                    if (item == null) return $"no {args[0]} in the bag";
                    if (!player.EatFood(item)) return $"cannot eat {L(item.m_shared.m_name)} now";
                    return $"ate {L(item.m_shared.m_name)}; meals: " + string.Join(", ", player.GetFoods().Select(f => $"{L(f.m_item.m_shared.m_name)} {f.m_time:0}s"));
                }
                case "effect": {
                    var effect = ObjectDB.instance.m_StatusEffects.FirstOrDefault(e => e.name.Equals(args[0], StringComparison.OrdinalIgnoreCase));
                    if (!effect) return $"no status effect {args[0]} ({string.Join(", ", ObjectDB.instance.m_StatusEffects.Select(e => e.name))})";
                    var running = player.GetSEMan().AddStatusEffect(effect, true);
                    return $"{L(running.m_name)} for {running.GetRemaningTime():0} s; health {player.GetHealth():0}/{player.GetMaxHealth():0}";
                }
                case "damage": {
                    var hit = new HitData { m_damage = { m_damage = F(args[0]) } };
                    if (s_creature && !s_creature.IsDead()) hit.SetAttacker(s_creature);
                    player.Damage(hit);
                    return $"took {hit.GetTotalDamage():0} damage; health {player.GetHealth():0.#}/{player.GetMaxHealth():0}";
                }
                case "hit": {
                    if (!s_creature || s_creature.IsDead()) return "the creature is dead";
                    var hit = new HitData { m_damage = { m_slash = 10f }, m_skill = player.GetRightItem()?.m_shared.m_skillType ?? Skills.SkillType.Unarmed };
                    hit.SetAttacker(player);
                    s_creature.Damage(hit);
                    return $"hit {L(s_creature.m_name)}; its health {s_creature.GetHealth():0}/{s_creature.GetMaxHealth():0}";
                }
                case "aim": {
                    var target = args[0] == "creature" && s_creature ? s_creature.GetCenterPoint() : OnGround(new Vector3(F(args[0]), 0f, F(args[1])));
                    GameCamera.instance.LookAt(target);
                    return "aiming at " + V(target);
                }
                case "language":
                    Localization.instance.SetLanguage(args[0]);
                    return "language " + Localization.instance.GetSelectedLanguage();
                default:
                    return null;
            }
        }

        static string Where(Player player) => $"at {V(player.transform.position)} in {player.GetCurrentBiome()}";

        static string Explored(Minimap map) => $"explored cells: {map.ExploredCount(false)}, shared: {map.ExploredCount(true)}";

        static string Items(Inventory inventory) => inventory.GetAllItems().Count == 0 ? "empty" :
            string.Join(", ", inventory.GetAllItems().Select(i => $"{L(i.m_shared.m_name)} x{i.m_stack}{(i.m_equipped ? " (equipped)" : "")}"));

        static ItemDrop.ItemData Find(Player player, string name) => player.GetInventory().GetAllItems().FirstOrDefault(i =>
            i.m_dropPrefab && i.m_dropPrefab.name.Equals(name, StringComparison.OrdinalIgnoreCase) || L(i.m_shared.m_name).Equals(name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Closes the network and forgets the world.</summary>
        public static void Stop() {
            Network.Stop();
            if (s_prefabs) Object.DestroyImmediate(s_prefabs);
            s_prefabs = s_world = null;
            s_workbench = null;
            s_chest = null;
            s_table = null;
            s_creature = null;
        }
    }
}
