// Stand-in for the game's Minimap: explored cells and fog, pins and their icons, the small and large map, and the cartography table's data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour {
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public struct SpriteData {
        public PinType m_name;
        public Sprite m_icon;
    }

    public class PinData {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked, m_doubleSize;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public TMP_Text m_nameElement;
    }

    const int MapVersion = 3;
    public static Minimap instance { get; private set; }

    public GameObject m_smallRoot, m_largeRoot;
    public RawImage m_mapImageSmall, m_mapImageLarge;
    public RectTransform m_pinRootSmall, m_pinRootLarge;
    public TMP_Text m_biomeNameSmall, m_biomeNameLarge;
    public Image m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4;
    public Image m_selectedIconDeath, m_selectedIconBoss, m_selectedIconPing;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public MapMode m_mode = MapMode.None;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f, m_smallZoom = 0.01f, m_largeZoom = 0.1f, m_minZoom = 0.01f, m_maxZoom = 1f;
    public float m_exploreRadius = 100f, m_exploreInterval = 1f, m_removeRadius = 128f, m_clickDuration = 0.25f, m_doubleClickTime = 0.3f;
    public Vector3 m_mapOffset;

    BitArray m_explored, m_exploredOthers;
    Texture2D m_fogTexture;
    List<PinData> m_pins = new List<PinData>();
    bool[] m_visibleIconTypes;
    PinType m_selectedType = PinType.Icon0;
    Dictionary<PinType, Image> m_selectedIcons = new Dictionary<PinType, Image>();
    bool m_showSharedMapData = true;
    float m_leftDownTime, m_leftClickTime, m_exploreTimer;
    bool m_dragView;
    Vector3 m_dragStart;
    PinData m_namePin;
    string m_pinName = "";

    float WorldSize => m_textureSize * m_pixelSize;

    float PinInteractRadius => m_removeRadius * m_largeZoom * 2f;

    void Awake() {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false) { name = "_Fog", wrapMode = TextureWrapMode.Clamp };
        m_fogTexture.Fill(new Color32(255, 255, 255, 255));
        m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
        for (var i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
    }

    void OnDestroy() {
        if (instance == this) instance = null;
    }

    /// <summary>Binds the fog to both map images, wires the symbol buttons and shows the small map.</summary>
    void Start() {
        foreach (var image in new[] { m_mapImageSmall, m_mapImageLarge }) {
            image.material = new Material(Shader.Find("Custom/Minimap"));
            image.material.SetTexture("_FogTex", m_fogTexture);
        }
        var selections = new[] { (m_selectedIcon0, PinType.Icon0), (m_selectedIcon1, PinType.Icon1), (m_selectedIcon2, PinType.Icon2),
            (m_selectedIcon3, PinType.Icon3), (m_selectedIcon4, PinType.Icon4) };
        foreach (var (image, type) in selections) {
            m_selectedIcons[type] = image;
            image.transform.parent.GetComponent<Button>().onClick.AddListener(() => SelectIcon(type));
        }
        foreach (var (image, type) in new[] { (m_selectedIconDeath, PinType.Death), (m_selectedIconBoss, PinType.Boss), (m_selectedIconPing, PinType.Ping) })
            image.transform.parent.GetComponent<Button>().onClick.AddListener(() => ToggleIconFilter(type));
        SelectIcon(PinType.Icon0);
        SetMapMode(MapMode.Small);
    }

    /// <summary>Whether the large map is open.</summary>
    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;

    public static bool InTextInput() => instance && instance.m_namePin != null;

    public void SetMapMode(MapMode mode) {
        if (mode == m_mode) return;
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
        if (mode == MapMode.Large) m_mapOffset = Vector3.zero;
        else m_namePin = null;
        UpdatePins();
    }

    /// <summary>The map key opens and closes the large map; clicks on it go to the map's handlers; the local player's surroundings get explored.</summary>
    void Update() {
        var player = Player.m_localPlayer;
        if (!player) return;
        if (m_namePin != null) UpdateNameInput();
        else if (ZInput.GetButtonDown("Map") && !Console.IsVisible() && !Menu.IsActive())
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Escape)) SetMapMode(MapMode.Small);
        if (m_mode == MapMode.Large && m_namePin == null) UpdateClicks();
        UpdateMap(player, Time.deltaTime, m_namePin == null);
        if ((m_exploreTimer -= Time.deltaTime) <= 0f) {
            m_exploreTimer = m_exploreInterval;
            Explore(player.transform.position, m_exploreRadius);
        }
        UpdatePins();
    }

    void UpdateClicks() {
        var over = ScreenRect(m_mapImageLarge.rectTransform).Contains(ZInput.pointerPosition);
        if (ZInput.GetKeyDown(KeyCode.Mouse0) && over) OnMapLeftDown();
        if (ZInput.GetKeyUp(KeyCode.Mouse0)) OnMapLeftUp();
        if (ZInput.GetKeyUp(KeyCode.Mouse1) && over) OnMapRightClick();
    }

    /// <summary>Pans and zooms the large map, centres the small one on the player and names the biome.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMap(Player player, float dt, bool takeInput) {
        if (m_mode == MapMode.Large && takeInput) {
            var scroll = ZInput.GetMouseScrollWheel();
            if (scroll != 0f) m_largeZoom = Mathf.Clamp(m_largeZoom * (1f - Mathf.Sign(scroll) * 0.2f), m_minZoom, m_maxZoom);
            if (m_dragView && ZInput.GetKey(KeyCode.Mouse0)) {
                var rect = ScreenRect(m_mapImageLarge.rectTransform);
                var delta = ZInput.pointerPosition - m_dragStart;
                m_dragStart = ZInput.pointerPosition;
                m_mapOffset.x -= delta.x / rect.width * m_largeZoom * WorldSize;
                m_mapOffset.z -= delta.y / rect.width * m_largeZoom * WorldSize;
            }
        }
        var position = player.transform.position;
        SetView(m_mapImageSmall, position, m_smallZoom);
        SetView(m_mapImageLarge, position + m_mapOffset, m_largeZoom);
        var biome = Localization.instance.Localize("$biome_" + player.GetCurrentBiome().ToString().ToLowerInvariant());
        m_biomeNameSmall.text = m_biomeNameLarge.text = biome;
    }

    void SetView(RawImage image, Vector3 centre, float zoom) {
        var size = image.rectTransform.rect.size;
        WorldToMapPoint(centre, out var mx, out var my);
        var height = size.x > 0f ? zoom * size.y / size.x : zoom;
        image.uvRect = new Rect(mx - zoom / 2f, my - height / 2f, zoom, height);
    }

    static Rect ScreenRect(RectTransform rt) {
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftDown() {
        m_leftDownTime = Time.time;
        m_dragView = true;
        m_dragStart = ZInput.pointerPosition;
    }

    /// <summary>A short press is a click; two clicks in quick succession are a double click.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftUp() {
        if (m_leftDownTime != 0f && Time.time - m_leftDownTime < m_clickDuration) {
            if (m_leftClickTime != 0f && Time.time - m_leftClickTime < m_doubleClickTime) {
                m_leftClickTime = 0f;
                OnMapDblClick();
            } else {
                m_leftClickTime = Time.time;
                OnMapLeftClick();
            }
        }
        m_leftDownTime = 0f;
        m_dragView = false;
    }

    /// <summary>Ticks the pin under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick() {
        var pin = GetClosestPinToCursor();
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    /// <summary>Places a pin of the selected symbol at the pointer and asks for its name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick() {
        m_namePin = AddPin(ScreenToWorldPoint(ZInput.pointerPosition), m_selectedType, "", true, false, 0L, default);
        m_pinName = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapRightClick() {
        var pin = GetClosestPinToCursor();
        if (pin != null) RemovePin(pin);
    }

    /// <summary>
    /// The stub builds the pin name from Input.inputString one key at a time, while the game edits
    /// the name in a text input field. A backspace drops the last character, Return commits the
    /// trimmed text through OnPinTextEntered, and Escape ends the input but leaves the pin in place
    /// with an empty name.
    /// </summary>
    void UpdateNameInput() {
        if (ZInput.GetKeyDown(KeyCode.Escape)) { m_namePin = null; return; }
        foreach (var c in Input.inputString) {
            if (c == '\b') { if (m_pinName.Length > 0) m_pinName = m_pinName.Substring(0, m_pinName.Length - 1); }
            else if (c != '\n' && c != '\r') m_pinName += c;
        }
        if (ZInput.GetKeyDown(KeyCode.Return)) OnPinTextEntered(m_pinName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPinTextEntered(string t) {
        if (m_namePin != null) m_namePin.m_name = t.Trim();
        m_namePin = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author) {
        var pin = new PinData {
            m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author,
            m_icon = GetSprite(type)
        };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin) {
        DestroyElement(pin);
        m_pins.Remove(pin);
        if (m_namePin == pin) m_namePin = null;
    }

    internal List<PinData> GetPins() => m_pins;

    internal int ExploredCount(bool shared) {
        var cells = shared ? m_exploredOthers : m_explored;
        var count = 0;
        for (var i = 0; i < cells.Length; i++) if (cells[i]) count++;
        return count;
    }

    Sprite GetSprite(PinType type) => m_icons.Find(icon => icon.m_name == type).m_icon;

    PinData GetClosestPinToCursor() {
        var point = ScreenToWorldPoint(ZInput.pointerPosition);
        PinData best = null;
        var distance = PinInteractRadius;
        foreach (var pin in m_pins) {
            var d = Utils.DistanceXZ(pin.m_pos, point);
            if (d < distance && pin.m_uiElement) { best = pin; distance = d; }
        }
        return best;
    }

    void SelectIcon(PinType type) {
        m_selectedType = type;
        foreach (var pair in m_selectedIcons) pair.Value.enabled = pair.Key == type;
    }

    void ToggleIconFilter(PinType type) => m_visibleIconTypes[(int)type] = !m_visibleIconTypes[(int)type];

    /// <summary>Gives each pin shown on the open map (its symbol not filtered out, inside the view, others' pins only with the shared data shown) a UI element on that map's pin root.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePins() {
        var root = m_mode == MapMode.Large ? m_pinRootLarge : m_mode == MapMode.Small ? m_pinRootSmall : null;
        var image = m_mode == MapMode.Large ? m_mapImageLarge : m_mapImageSmall;
        var uv = image.uvRect;
        var size = root ? root.rect.size : Vector2.zero;
        foreach (var pin in m_pins) {
            WorldToMapPoint(pin.m_pos, out var mx, out var my);
            var x = (mx - uv.x) / uv.width;
            var y = (my - uv.y) / uv.height;
            var type = (int)pin.m_type;
            var shared = pin.m_ownerID != 0L && (!Player.m_localPlayer || pin.m_ownerID != Player.m_localPlayer.GetPlayerID());
            var shown = root && (m_showSharedMapData || !shared) && type >= 0 && type < m_visibleIconTypes.Length && m_visibleIconTypes[type] && x >= 0f && x <= 1f && y >= 0f && y <= 1f;
            if (pin.m_uiElement && (!shown || pin.m_uiElement.parent != root)) DestroyElement(pin);
            if (!shown) continue;
            if (!pin.m_uiElement) CreatePinElement(pin, root);
            pin.m_uiElement.anchoredPosition = new Vector2(x * size.x, y * size.y);
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = pin.m_checked ? new Color(0.7f, 0.7f, 0.7f, 0.8f) : Color.white;
            pin.m_nameElement.text = Localization.instance.Localize(pin.m_name);
        }
    }

    /// <summary>Destroys a pin's UI element and forgets its parts.</summary>
    static void DestroyElement(PinData pin) {
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_nameElement = null;
    }

    static void CreatePinElement(PinData pin, RectTransform root) {
        var element = new GameObject("Pin", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        pin.m_uiElement = (RectTransform)element.transform;
        pin.m_uiElement.SetParent(root, false);
        pin.m_uiElement.anchorMin = pin.m_uiElement.anchorMax = Vector2.zero;
        pin.m_uiElement.sizeDelta = Vector2.one * (pin.m_doubleSize ? 64f : 32f);
        pin.m_iconElement = element.GetComponent<Image>();
        var name = new GameObject("Name", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        name.transform.SetParent(element.transform, false);
        ((RectTransform)name.transform).anchoredPosition = new Vector2(0f, -24f);
        pin.m_nameElement = name.GetComponent<TextMeshProUGUI>();
        pin.m_nameElement.raycastTarget = false;
    }

    /// <summary>A world point as a position on the whole map, 0..1 on each axis (the units of the map images' uvRect).</summary>
    void WorldToMapPoint(Vector3 p, out float mx, out float my) {
        mx = p.x / WorldSize + 0.5f;
        my = p.z / WorldSize + 0.5f;
    }

    Vector3 MapPointToWorld(float mx, float my) {
        var p = new Vector3((mx - 0.5f) * WorldSize, 0f, (my - 0.5f) * WorldSize);
        p.y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(p) : 0f;
        return p;
    }

    /// <summary>The world point under a screen position on the large map.</summary>
    Vector3 ScreenToWorldPoint(Vector3 mousePos) {
        var rect = ScreenRect(m_mapImageLarge.rectTransform);
        var uv = m_mapImageLarge.uvRect;
        return MapPointToWorld(uv.x + (mousePos.x - rect.x) / rect.width * uv.width, uv.y + (mousePos.y - rect.y) / rect.height * uv.height);
    }

    /// <summary>Marks the cells within the radius as explored (red channel of the fog to 0); true when any was new.</summary>
    public bool Explore(Vector3 p, float radius) {
        var cx = (int)(p.x / m_pixelSize + m_textureSize / 2f);
        var cy = (int)(p.z / m_pixelSize + m_textureSize / 2f);
        var r = Mathf.CeilToInt(radius / m_pixelSize);
        var added = false;
        for (var y = Math.Max(0, cy - r); y <= Math.Min(m_textureSize - 1, cy + r); y++)
            for (var x = Math.Max(0, cx - r); x <= Math.Min(m_textureSize - 1, cx + r); x++) {
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > r * r || m_explored[y * m_textureSize + x]) continue;
                m_explored[y * m_textureSize + x] = true;
                var fog = m_fogTexture.GetPixel(x, y);
                fog.r = 0f;
                m_fogTexture.SetPixel(x, y, fog);
                added = true;
            }
        if (added) m_fogTexture.Apply();
        return added;
    }

    /// <summary>
    /// The cartography table's data: int version, int cell count, a byte per cell explored here, by others or in the old data,
    /// then int pin count and per pin its name, position, type, checked flag and owner (the old data's pins, then this map's saved ones).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetSharedMapData(byte[] oldMapData) {
        var cells = new byte[m_explored.Length];
        var pins = new List<PinData>();
        if (oldMapData != null) ReadMapData(oldMapData, cells, pins);
        for (var i = 0; i < cells.Length; i++)
            if (m_explored[i] || m_exploredOthers[i]) cells[i] = 1;
        var owner = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var pin in m_pins)
            if (pin.m_save && pin.m_type is not (PinType.Death or PinType.Bed or PinType.Ping or PinType.Shout or PinType.Player) && !HasPin(pins, pin))
                pins.Add(new PinData { m_name = pin.m_name, m_pos = pin.m_pos, m_type = pin.m_type, m_checked = pin.m_checked, m_ownerID = pin.m_ownerID != 0L ? pin.m_ownerID : owner });
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(MapVersion);
        writer.Write(cells.Length);
        writer.Write(cells);
        writer.Write(pins.Count);
        foreach (var pin in pins) {
            writer.Write(pin.m_name);
            writer.Write(pin.m_pos.x);
            writer.Write(pin.m_pos.y);
            writer.Write(pin.m_pos.z);
            writer.Write((int)pin.m_type);
            writer.Write(pin.m_checked);
            writer.Write(pin.m_ownerID);
        }
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Merges a table's data: its cells into the shared layer (green channel of the fog), its pins as saved pins; true when anything was new.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSharedMapData(byte[] dataArray) {
        var cells = new byte[m_explored.Length];
        var pins = new List<PinData>();
        if (!ReadMapData(dataArray, cells, pins)) return false;
        var added = false;
        for (var i = 0; i < cells.Length; i++) {
            if (cells[i] == 0 || m_exploredOthers[i]) continue;
            m_exploredOthers[i] = true;
            var fog = m_fogTexture.GetPixel(i % m_textureSize, i / m_textureSize);
            fog.g = 0f;
            m_fogTexture.SetPixel(i % m_textureSize, i / m_textureSize, fog);
            added |= !m_explored[i];
        }
        m_fogTexture.Apply();
        foreach (var pin in pins)
            if (!HasPin(m_pins, pin)) {
                AddPin(pin.m_pos, pin.m_type, pin.m_name, true, pin.m_checked, pin.m_ownerID, default);
                added = true;
            }
        return added;
    }

    static bool HasPin(List<PinData> pins, PinData pin) =>
        pins.Exists(p => p.m_type == pin.m_type && Utils.DistanceXZ(p.m_pos, pin.m_pos) < 1f);

    bool ReadMapData(byte[] data, byte[] cells, List<PinData> pins) {
        if (data == null || data.Length < 8) return false;
        using var reader = new BinaryReader(new MemoryStream(data, false));
        var version = reader.ReadInt32();
        if (version < 1 || version > MapVersion || reader.ReadInt32() != cells.Length || data.Length < 8 + cells.Length) return false;
        reader.Read(cells, 0, cells.Length);
        if (reader.BaseStream.Position + 4 > data.Length) return true;
        for (int i = 0, count = reader.ReadInt32(); i < count; i++)
            pins.Add(new PinData {
                m_name = reader.ReadString(), m_pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                m_type = (PinType)reader.ReadInt32(), m_checked = reader.ReadBoolean(), m_ownerID = reader.ReadInt64()
            });
        return true;
    }
}
