// Stand-in for the game's world services: EnvMan (time of day), ZoneSystem (water, ground, global keys), Heightmap (biomes), Game, Utils, ParticleMist, GameCamera and Localization.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public enum GlobalKeys { NoCraftCost }

/// <summary>The time of day: a day lasts m_dayLengthSec seconds of game time and begins at midnight.</summary>
public class EnvMan : MonoBehaviour {
    public static EnvMan instance { get; private set; }
    public long m_dayLengthSec = 1200;
    double m_totalSeconds;

    void Awake() {
        instance = this;
        SetTimeOfDay(1, 9f);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update() => m_totalSeconds += Time.deltaTime;

    /// <summary>0 at midnight, 0.5 at noon.</summary>
    public float GetDayFraction() => (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => (int)(m_totalSeconds / m_dayLengthSec);
    public bool IsNight() => GetDayFraction() < 0.25f || GetDayFraction() > 0.75f;
    public bool IsDay() => !IsNight();

    public void SetTimeOfDay(int day, float hour) => m_totalSeconds = (day + hour / 24.0) * m_dayLengthSec;
}

public class Heightmap : MonoBehaviour {
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    static readonly Biome[] Ring = { Biome.BlackForest, Biome.Swamp, Biome.Mountain, Biome.Plains, Biome.Ocean, Biome.Mistlands, Biome.BlackForest, Biome.Mountain };

    /// <summary>
    /// The world's layout: meadows within 1000 m of the centre, then eight sectors (counter-clockwise from east: black forest, swamp,
    /// mountain, plains, ocean, mistlands, black forest, mountain) out to 10 km, then the deep north and the ash lands.
    /// </summary>
    public static Biome FindBiome(Vector3 point) {
        var distance = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        if (distance < 1000f) return Biome.Meadows;
        if (distance > 10000f) return point.z >= 0f ? Biome.DeepNorth : Biome.AshLands;
        var angle = Mathf.Atan2(point.z, point.x) * Mathf.Rad2Deg;
        return Ring[(int)((angle + 360f + 22.5f) % 360f / 45f)];
    }
}

public class ZoneSystem : MonoBehaviour {
    public static ZoneSystem instance { get; private set; }
    public float m_waterLevel = 30f;
    public List<GlobalKeys> m_globalKeys = new List<GlobalKeys>();

    static readonly Dictionary<Heightmap.Biome, float> Heights = new Dictionary<Heightmap.Biome, float> {
        [Heightmap.Biome.Meadows] = 34f, [Heightmap.Biome.BlackForest] = 42f, [Heightmap.Biome.Swamp] = 30.5f, [Heightmap.Biome.Mountain] = 140f,
        [Heightmap.Biome.Plains] = 38f, [Heightmap.Biome.Ocean] = 5f, [Heightmap.Biome.Mistlands] = 55f, [Heightmap.Biome.AshLands] = 36f,
        [Heightmap.Biome.DeepNorth] = 60f
    };

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The terrain height: each biome lies at its own height.</summary>
    public float GetGroundHeight(Vector3 p) => Heights[Heightmap.FindBiome(p)];

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class Game : MonoBehaviour {
    public static int m_worldLevel;
}

public static class Utils {
    public static Camera GetMainCamera() => Camera.main;

    public static float DistanceXZ(Vector3 v0, Vector3 v1) {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

/// <summary>The mist of the mistlands hides what lies farther than m_viewDistance.</summary>
public static class ParticleMist {
    public static float m_viewDistance = 20f;

    public static bool IsMistBlocked(Vector3 start, Vector3 end) =>
        (Heightmap.FindBiome(start) == Heightmap.Biome.Mistlands || Heightmap.FindBiome(end) == Heightmap.Biome.Mistlands) &&
        Vector3.Distance(start, end) > m_viewDistance;
}

/// <summary>Follows the local player from behind at m_distance, looking at what the player aims at; frees the cursor while a menu is open.</summary>
public class GameCamera : MonoBehaviour {
    public static GameCamera instance { get; private set; }
    public float m_distance = 4f, m_height = 1.6f;
    Vector3 m_lookAt;
    bool m_aiming;

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Turns the view toward a world point (the player faces it).</summary>
    public void LookAt(Vector3 point) {
        m_lookAt = point;
        m_aiming = true;
        LateUpdate();
    }

    void LateUpdate() {
        UpdateMouseCapture();
        var player = Player.m_localPlayer;
        if (!player) return;
        var eye = player.transform.position + Vector3.up * m_height;
        var forward = m_aiming ? m_lookAt - eye : player.transform.forward;
        if (forward.sqrMagnitude < 1e-6f) forward = Vector3.forward;
        forward = forward.normalized;
        player.transform.rotation = Quaternion.LookRotation(new Vector3(forward.x, 0f, forward.z).sqrMagnitude > 1e-6f ? new Vector3(forward.x, 0f, forward.z) : Vector3.forward);
        transform.position = eye - forward * m_distance;
        transform.rotation = Quaternion.LookRotation(forward);
    }

    /// <summary>Whether a screen that takes the mouse is open: a menu, the inventory, the console or the large map (the player's controls rest then).</summary>
    internal static bool ScreenOpen() => Menu.IsActive() || InventoryGui.IsVisible() || Console.IsVisible() || Minimap.IsOpen();

    /// <summary>The cursor is free while a menu, the inventory, the console or the large map is open, otherwise locked and hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture() {
        var free = ScreenOpen();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }
}

/// <summary>Turns "$key" tokens into text of the selected language (English names of the world's things; a few in French).</summary>
public class Localization {
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public static event Action OnLanguageChange;

    static readonly Dictionary<string, string> English = new Dictionary<string, string> {
        ["item_wood"] = "Wood", ["item_stone"] = "Stone", ["item_resin"] = "Resin", ["item_flint"] = "Flint",
        ["item_leatherscraps"] = "Leather scraps", ["item_deerhide"] = "Deer hide", ["item_bronze"] = "Bronze",
        ["item_sword_bronze"] = "Bronze sword", ["item_shield_wood"] = "Wood shield", ["item_axe_flint"] = "Flint axe",
        ["item_pickaxe_antler"] = "Antler pickaxe", ["item_bow"] = "Crude bow", ["item_staff_fireball"] = "Staff of embers",
        ["item_mead_hp_minor"] = "Minor healing mead", ["item_cooked_meat"] = "Cooked boar meat", ["item_honey"] = "Honey",
        ["item_hammer"] = "Hammer", ["item_trinket_bronze"] = "Bronze trinket", ["item_mushroom_blue"] = "Blue mushroom", ["item_torch"] = "Torch",
        ["se_healthpotion"] = "Healing", ["se_rested"] = "Rested",
        ["enemy_greyling"] = "Greyling", ["piece_workbench"] = "Workbench", ["piece_chest"] = "Chest",
        ["piece_cartographytable"] = "Cartography table", ["inventory_full"] = "Inventory full", ["menu_cancel"] = "Cancel",
        ["msg_mapsynced"] = "Map synchronized", ["msg_mapnodata"] = "Nothing new on the table", ["msg_mapsaved"] = "Map saved to the table",
        ["biome_meadows"] = "Meadows", ["biome_blackforest"] = "Black Forest", ["biome_swamp"] = "Swamp", ["biome_mountain"] = "Mountain",
        ["biome_plains"] = "Plains", ["biome_ocean"] = "Ocean", ["biome_mistlands"] = "Mistlands", ["biome_ashlands"] = "Ashlands",
        ["biome_deepnorth"] = "Deep North"
    };

    static readonly Dictionary<string, string> French = new Dictionary<string, string> {
        ["item_wood"] = "Bois", ["item_stone"] = "Pierre", ["item_sword_bronze"] = "Épée en bronze", ["enemy_greyling"] = "Greyling",
        ["piece_workbench"] = "Établi", ["inventory_full"] = "Inventaire plein", ["biome_meadows"] = "Prairies"
    };

    string m_language = PlatformPrefs.GetString("language", "English");

    /// <summary>Forgets the language, so that the next use reads the saved one (of this session's game folder).</summary>
    internal static void Reset() => s_instance = null;

    public string GetSelectedLanguage() => m_language;

    /// <summary>Switches the language, keeps the choice, and tells the listeners.</summary>
    public void SetLanguage(string language) {
        m_language = language;
        PlatformPrefs.SetString("language", language);
        OnLanguageChange?.Invoke();
    }

    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text ?? "" : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => Translate(m.Groups[1].Value) ?? m.Value);

    string Translate(string key) {
        if (m_language == "French" && French.TryGetValue(key, out var french)) return french;
        if (English.TryGetValue(key, out var english)) return english;
        if (!key.StartsWith("skill_")) return null;
        var skill = Enum.GetNames(typeof(Skills.SkillType)).FirstOrDefault(n => n.Equals(key.Substring(6), StringComparison.OrdinalIgnoreCase));
        return skill == null ? null : Regex.Replace(skill, "(?<=[a-z])([A-Z])", " $1");
    }
}
