// Stand-in for the game's scene: the item database, the player, the places around the spawn, the creature and the minimap's screens.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn {
    public static partial class World {
        static GameObject s_prefabs;

        /// <summary>Where the places stand: the player spawns at the centre of the meadows, facing north.</summary>
        static readonly Vector3 WorkbenchAt = new Vector3(3f, 0f, 2f), ChestAt = new Vector3(4f, 0f, 3.5f), TableAt = new Vector3(-4f, 0f, 3f), CreatureAt = new Vector3(0f, 0f, 10f);

        static Vector3 OnGround(Vector3 p) => new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z);

        /// <summary>An object under the inactive prefab holder: its components never wake.</summary>
        static GameObject Prefab(string name, params Type[] components) {
            var go = new GameObject(name);
            go.transform.SetParent(s_prefabs.transform, false);
            foreach (var type in components) go.AddComponent(type);
            return go;
        }

        /// <summary>An item prefab: its ItemDrop carries the shared data every stack of it refers to.</summary>
        static ItemDrop Item(ObjectDB db, string prefab, string token, ItemDrop.ItemData.ItemType type, Color32 color, int maxStack = 1) {
            var drop = Prefab(prefab, typeof(ItemDrop)).GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + token;
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            shared.m_icons = new[] { GameUi.Art(prefab, color) };
            shared.m_skillType = Skills.SkillType.None;
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            db.m_items.Add(drop.gameObject);
            return drop;
        }

        static ItemDrop Weapon(ObjectDB db, string prefab, string token, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, Color32 color) {
            var drop = Item(db, prefab, token, type, color);
            drop.m_itemData.m_shared.m_skillType = skill;
            drop.m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            drop.m_itemData.m_shared.m_attack = new Attack();
            drop.m_itemData.m_shared.m_maxQuality = 4;
            return drop;
        }

        static ItemDrop Food(ObjectDB db, string prefab, string token, float health, float stamina, float eitr, float burnTime, Color32 color) {
            var drop = Item(db, prefab, token, ItemDrop.ItemData.ItemType.Consumable, color, 20);
            var shared = drop.m_itemData.m_shared;
            shared.m_food = health;
            shared.m_foodStamina = stamina;
            shared.m_foodEitr = eitr;
            shared.m_foodBurnTime = burnTime;
            return drop;
        }

        static T Effect<T>(ObjectDB db, string name, string token, float ttl, Color32 color) where T : StatusEffect {
            var effect = ScriptableObject.CreateInstance<T>();
            effect.name = name;
            effect.m_name = token;
            effect.m_ttl = ttl;
            effect.m_icon = GameUi.Art(name, color);
            db.m_StatusEffects.Add(effect);
            return effect;
        }

        static Recipe Recipe(ObjectDB db, ItemDrop item, CraftingStation station, params (ItemDrop item, int amount)[] resources) {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            recipe.m_craftingStation = station;
            recipe.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = r.item, m_amount = r.amount }).ToArray();
            db.m_recipes.Add(recipe);
            return recipe;
        }

        /// <summary>The game's data: items, status effects and recipes (and the pieces the hammer builds).</summary>
        static void BuildObjectDB(GameObject world) {
            s_prefabs = new GameObject("_Prefabs");
            s_prefabs.SetActive(false);
            var db = world.AddComponent<ObjectDB>();
            var material = ItemDrop.ItemData.ItemType.Material;
            var wood = Item(db, "Wood", "wood", material, new Color32(150, 110, 60, 255), 50);
            var stone = Item(db, "Stone", "stone", material, new Color32(130, 130, 130, 255), 50);
            var resin = Item(db, "Resin", "resin", material, new Color32(200, 140, 40, 255), 50);
            var flint = Item(db, "Flint", "flint", material, new Color32(90, 90, 110, 255), 50);
            var leather = Item(db, "LeatherScraps", "leatherscraps", material, new Color32(140, 90, 50, 255), 50);
            var hide = Item(db, "DeerHide", "deerhide", material, new Color32(170, 120, 80, 255), 50);
            var bronze = Item(db, "Bronze", "bronze", material, new Color32(200, 130, 60, 255), 50);
            var sword = Weapon(db, "SwordBronze", "sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, new Color32(210, 150, 80, 255));
            var shield = Item(db, "ShieldWood", "shield_wood", ItemDrop.ItemData.ItemType.Shield, new Color32(120, 80, 40, 255));
            shield.m_itemData.m_shared.m_skillType = Skills.SkillType.Blocking;
            shield.m_itemData.m_shared.m_maxQuality = 3;
            var axe = Weapon(db, "AxeFlint", "axe_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, new Color32(100, 100, 120, 255));
            axe.m_itemData.m_shared.m_attack.m_skillHitType = DestructibleType.Tree;
            var pickaxe = Weapon(db, "PickaxeAntler", "pickaxe_antler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes, new Color32(230, 220, 200, 255));
            pickaxe.m_itemData.m_shared.m_attack.m_skillHitType = DestructibleType.Default;
            var bow = Weapon(db, "Bow", "bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, new Color32(160, 100, 50, 255));
            bow.m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.Bow;
            var staff = Weapon(db, "StaffFireball", "staff_fireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, new Color32(220, 80, 40, 255));
            staff.m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.Staves;
            staff.m_itemData.m_shared.m_attack.m_attackEitr = 25f;
            var trinket = Item(db, "TrinketBronze", "trinket_bronze", ItemDrop.ItemData.ItemType.Trinket, new Color32(210, 160, 90, 255));
            trinket.m_itemData.m_shared.m_maxAdrenaline = 30f;
            var hammer = Item(db, "Hammer", "hammer", ItemDrop.ItemData.ItemType.Tool, new Color32(170, 150, 120, 255));
            var pieces = Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
            hammer.m_itemData.m_shared.m_buildPieces = pieces;
            hammer.m_itemData.m_shared.m_attack = new Attack { m_skillHitType = DestructibleType.None };
            var workbench = Prefab("piece_workbench", typeof(Piece), typeof(CraftingStation));
            workbench.GetComponent<Piece>().m_name = workbench.GetComponent<CraftingStation>().m_name = "$piece_workbench";
            var chest = Prefab("piece_chest", typeof(Piece));
            chest.GetComponent<Piece>().m_name = "$piece_chest";
            var table = Prefab("piece_cartographytable", typeof(Piece));
            table.GetComponent<Piece>().m_name = "$piece_cartographytable";
            pieces.m_pieces.AddRange(new[] { workbench, chest, table });
            var potion = Effect<SE_Stats>(db, "Potion_health_minor", "$se_healthpotion", 120f, new Color32(200, 40, 40, 255));
            potion.m_healthUpFront = 25f;
            potion.m_cooldownIcon = true;
            Effect<StatusEffect>(db, "Rested", "$se_rested", 480f, new Color32(240, 200, 90, 255));
            var mead = Item(db, "MeadHealthMinor", "mead_hp_minor", ItemDrop.ItemData.ItemType.Consumable, new Color32(190, 30, 30, 255), 10);
            mead.m_itemData.m_shared.m_consumeStatusEffect = potion;
            Food(db, "CookedMeat", "cooked_meat", 30f, 10f, 0f, 1200f, new Color32(160, 70, 50, 255));
            Food(db, "Honey", "honey", 8f, 35f, 0f, 900f, new Color32(240, 180, 30, 255));
            Food(db, "MushroomBlue", "mushroom_blue", 10f, 0f, 30f, 900f, new Color32(60, 90, 220, 255));
            var station = workbench.GetComponent<CraftingStation>();
            Recipe(db, hammer, null, (wood, 3), (stone, 2));
            Recipe(db, axe, station, (wood, 4), (flint, 6));
            Recipe(db, shield, station, (wood, 10), (leather, 4));
            Recipe(db, bow, station, (wood, 10), (leather, 8), (hide, 1));
            Recipe(db, sword, station, (bronze, 8), (wood, 2), (leather, 2));
            Recipe(db, Item(db, "Torch", "torch", ItemDrop.ItemData.ItemType.Torch, new Color32(250, 150, 40, 255)), null, (wood, 1), (resin, 1));
        }

        /// <summary>The local player at the spawn: a few things in the bag, the sword and the shield in hand, some skills learned.</summary>
        static Player BuildPlayer(SessionOptions options) {
            var go = new GameObject("Player", typeof(ZNetView), typeof(CapsuleCollider), typeof(Skills), typeof(Player), typeof(PlayerController));
            go.layer = LayerMask.NameToLayer("character");
            go.transform.position = OnGround(Vector3.zero);
            var collider = go.GetComponent<CapsuleCollider>();
            collider.center = Vector3.up;
            collider.radius = 0.4f;
            var player = go.GetComponent<Player>();
            player.SetPlayerID(options.Name);
            player.SetLocalPlayer();
            foreach (var (name, count) in new[] { ("SwordBronze", 1), ("ShieldWood", 1), ("AxeFlint", 1), ("PickaxeAntler", 1), ("Bow", 1),
                         ("StaffFireball", 1), ("Hammer", 1), ("TrinketBronze", 1), ("Wood", 10), ("Stone", 5), ("Resin", 3), ("Flint", 4),
                         ("LeatherScraps", 2), ("DeerHide", 2), ("MeadHealthMinor", 3), ("CookedMeat", 5), ("Honey", 4), ("MushroomBlue", 3) })
                Give(player.GetInventory(), name, count);
            player.EquipItem(player.GetInventory().GetItem("$item_sword_bronze"));
            player.EquipItem(player.GetInventory().GetItem("$item_shield_wood"));
            var skills = player.GetSkills();
            foreach (var (skill, level) in new[] { (Skills.SkillType.Swords, 23.4f), (Skills.SkillType.Blocking, 15.2f), (Skills.SkillType.Axes, 12f),
                         (Skills.SkillType.Bows, 8.5f), (Skills.SkillType.ElementalMagic, 5f), (Skills.SkillType.Pickaxes, 6f), (Skills.SkillType.Run, 20f) })
                skills.GetSkill(skill).m_level = level;
            return player;
        }

        static ItemDrop.ItemData Give(Inventory inventory, string prefab, int count) =>
            inventory.AddItem(prefab, count, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, true);

        /// <summary>The meadows' ground (the square within them) and the places, in the same order in every process (their ZNetViews take the world's object ids in turn).</summary>
        static void BuildPlaces() {
            var bench = Object.Instantiate(s_prefabs.transform.Find("piece_workbench").gameObject, OnGround(WorkbenchAt), Quaternion.identity);
            bench.name = "piece_workbench";
            s_workbench = bench.GetComponent<CraftingStation>();
            var chest = new GameObject("piece_chest");
            chest.SetActive(false);
            chest.transform.position = OnGround(ChestAt);
            chest.AddComponent<ZNetView>();
            chest.AddComponent<Piece>().m_name = "$piece_chest";
            s_chest = chest.AddComponent<Container>();
            s_chest.m_name = "$piece_chest";
            chest.SetActive(true);
            foreach (var (name, count) in new[] { ("Wood", 40), ("Stone", 20), ("LeatherScraps", 12), ("Flint", 6), ("Bronze", 10) })
                Give(s_chest.GetInventory(), name, count);
            var table = new GameObject("piece_cartographytable");
            table.SetActive(false);
            table.transform.position = OnGround(TableAt);
            table.AddComponent<ZNetView>();
            table.AddComponent<Piece>().m_name = "$piece_cartographytable";
            s_table = table.AddComponent<MapTable>();
            s_table.m_readSwitch = Switch(table.transform, "ReadMap", "$piece_cartographytable_read");
            s_table.m_writeSwitch = Switch(table.transform, "WriteMap", "$piece_cartographytable_write");
            table.SetActive(true);
            var ground = new GameObject("Meadows", typeof(BoxCollider));
            ground.layer = LayerMask.NameToLayer("terrain");
            ground.transform.position = OnGround(Vector3.zero) + Vector3.down * 0.5f;
            ground.GetComponent<BoxCollider>().size = new Vector3(1400f, 1f, 1400f);
            var creature = new GameObject("Greyling", typeof(CapsuleCollider), typeof(Character));
            creature.layer = LayerMask.NameToLayer("character");
            creature.transform.position = OnGround(CreatureAt);
            creature.GetComponent<CapsuleCollider>().center = Vector3.up * 0.75f;
            creature.GetComponent<CapsuleCollider>().height = 1.5f;
            s_creature = creature.GetComponent<Character>();
            s_creature.m_name = "$enemy_greyling";
            s_creature.SetHealth(s_creature.m_health = 40f);
        }

        static Switch Switch(Transform parent, string name, string label) {
            var go = new GameObject(name, typeof(Switch));
            go.transform.SetParent(parent, false);
            var s = go.GetComponent<Switch>();
            s.m_name = label;
            return s;
        }

        /// <summary>The minimap under the game's canvas, after the HUD: the small map at the top right, the large map over the screen with its symbol row.</summary>
        static void BuildMinimap() {
            var root = GameUi.Stretch("Minimap", GameUi.Root);
            var go = root.gameObject;
            go.SetActive(false);
            var hud = GameUi.Root.Find("Hud");
            root.SetSiblingIndex(hud ? hud.GetSiblingIndex() + 1 : 0);
            var map = go.AddComponent<Minimap>();
            var small = GameUi.Rect("small", root, Vector2.one, Vector2.one, new Vector2(-20f, -20f), new Vector2(220f, 220f));
            map.m_smallRoot = small.gameObject;
            map.m_mapImageSmall = MapImage(small, 0f, out map.m_pinRootSmall);
            map.m_biomeNameSmall = BiomeName(GameUi.Label("biome", small, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(220f, 24f), 18, TextAlignmentOptions.Center));
            var large = GameUi.Stretch("large", root, pivot: Vector2.zero);
            map.m_largeRoot = large.gameObject;
            map.m_mapImageLarge = MapImage(large, 60f, out map.m_pinRootLarge);
            map.m_biomeNameLarge = BiomeName(GameUi.Label("biome", large, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(400f, 30f), 18, TextAlignmentOptions.Center));
            var row = GameUi.Rect("IconPanel", large, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(70f, 0f), new Vector2(60f, 280f));
            row.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            GameUi.Stretch("Bkg", row, pivot: Vector2.zero).gameObject.AddComponent<Image>().color = new Color(0.2f, 0.15f, 0.1f, 0.8f);
            GameUi.Rect("iconhints", row, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(60f, 40f));
            var types = new[] { Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2, Minimap.PinType.Icon3, Minimap.PinType.Icon4,
                Minimap.PinType.Death, Minimap.PinType.Boss, Minimap.PinType.Ping };
            var colors = new Color32[] { new(230, 80, 60, 255), new(240, 200, 60, 255), new(90, 200, 90, 255), new(80, 150, 240, 255), new(200, 120, 220, 255),
                new(200, 200, 200, 255), new(150, 30, 30, 255), new(250, 250, 120, 255) };
            var selected = new Image[types.Length];
            for (var i = 0; i < types.Length; i++) {
                var icon = GameUi.Art("mapicon_" + types[i].ToString().ToLowerInvariant(), colors[i]);
                map.m_icons.Add(new Minimap.SpriteData { m_name = types[i], m_icon = icon });
                var button = GameUi.Rect(types[i].ToString(), row, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -8f - 34f * i), new Vector2(30f, 30f));
                button.gameObject.AddComponent<Image>().sprite = icon;
                button.gameObject.AddComponent<Button>();
                selected[i] = GameUi.Stretch("selected", button, pivot: Vector2.zero).gameObject.AddComponent<Image>();
                selected[i].raycastTarget = false;
            }
            foreach (var (type, color) in new[] { (Minimap.PinType.Bed, new Color32(120, 160, 220, 255)), (Minimap.PinType.Shout, new Color32(250, 250, 250, 255)),
                         (Minimap.PinType.Player, new Color32(255, 255, 255, 255)), (Minimap.PinType.RandomEvent, new Color32(220, 60, 60, 255)),
                         (Minimap.PinType.EventArea, new Color32(220, 120, 60, 255)) })
                map.m_icons.Add(new Minimap.SpriteData { m_name = type, m_icon = GameUi.Art("mapicon_" + type.ToString().ToLowerInvariant(), color) });
            (map.m_selectedIcon0, map.m_selectedIcon1, map.m_selectedIcon2, map.m_selectedIcon3, map.m_selectedIcon4) = (selected[0], selected[1], selected[2], selected[3], selected[4]);
            (map.m_selectedIconDeath, map.m_selectedIconBoss, map.m_selectedIconPing) = (selected[5], selected[6], selected[7]);
            large.gameObject.SetActive(false);
            go.SetActive(true);
        }

        static RawImage MapImage(RectTransform parent, float margin, out RectTransform pinRoot) {
            var rect = GameUi.Stretch("map", parent, margin, margin, margin, margin, Vector2.zero);
            var image = rect.gameObject.AddComponent<RawImage>();
            pinRoot = GameUi.Stretch("pin_root", rect, pivot: Vector2.zero);
            return image;
        }

        /// <summary>A biome name over the map: white, and not catching the pointer.</summary>
        static TMP_Text BiomeName(TMP_Text label) {
            label.color = Color.white;
            label.raycastTarget = false;
            return label;
        }
    }
}
