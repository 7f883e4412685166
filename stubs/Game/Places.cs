// Stand-in for the game's built places: Container (a chest synced through its ZDO), PrivateArea (wards), MapTable and its Switch, TombStone, Vagon.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour {
    public enum PrivacySetting { Private, Group, Public }

    public new string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public Vagon m_wagon;
    Inventory m_inventory;
    ZNetView m_nview;
    Piece m_piece;
    uint m_lastRevision = uint.MaxValue;
    bool m_loading;

    void Awake() {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
    }

    void OnDestroy() => OnDestroyed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroyed() => m_inventory.m_onChanged -= OnContainerChanged;

    void Update() {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    /// <summary>Whether a player has the chest open: the "inUse" value of its ZDO, which the inventory screen sets while it shows the chest.</summary>
    public bool IsInUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("inUse");
    public void SetInUse(bool inUse) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("inUse", inUse); }
    public bool IsOwner() => m_nview && m_nview.IsOwner();

    /// <summary>Public chests open for everyone, the others for their builder.</summary>
    bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public || m_piece && m_piece.GetCreator() == playerID;

    /// <summary>The owner writes each change of the contents into the ZDO.</summary>
    void OnContainerChanged() {
        if (!m_loading && IsOwner()) Save();
    }

    void Save() {
        var pkg = new ZPackage();
        var items = m_inventory.GetAllItems();
        pkg.Write(items.Count);
        foreach (var item in items) {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
        }
        var zdo = m_nview.GetZDO();
        zdo.Set("items", pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reads the contents from the ZDO when they changed since the last read; true when the inventory was rebuilt.</summary>
    bool Load() {
        var zdo = m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null || zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        var data = zdo.GetByteArray("items");
        if (data == null) return false;
        var pkg = new ZPackage(data);
        m_loading = true;
        try {
            m_inventory.GetAllItems().Clear();
            for (int i = 0, count = pkg.ReadInt(); i < count; i++) {
                var name = pkg.ReadString();
                int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt(), level = pkg.ReadInt();
                var item = m_inventory.AddItem(name, stack, quality, variant, pkg.ReadLong(), pkg.ReadString(), new Vector2i(x, y), false, false, false);
                if (item != null) item.m_worldLevel = level;
            }
        } finally { m_loading = false; }
        return true;
    }
}

public class PrivateArea : MonoBehaviour {
    static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabledByDefault = true;
    Piece m_piece;

    void Awake() {
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    void OnDestroy() => m_allAreas.Remove(this);

    bool IsEnabled() => m_enabledByDefault;

    bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    /// <summary>Whether the player is on the ward's permitted list: the stand-in's wards have none (the mod asks through reflection).</summary>
    bool IsPermitted(long playerID) => false;

    /// <summary>Whether the local player may act at a point: no enabled ward there that they neither built nor are permitted in.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) {
        var player = Player.m_localPlayer;
        var id = player ? player.GetPlayerID() : 0L;
        foreach (var area in m_allAreas)
            if (area && area.IsEnabled() && area.IsInside(point, radius) && !(area.m_piece && area.m_piece.GetCreator() == id) && !area.IsPermitted(id))
                return false;
        return true;
    }
}

/// <summary>A lever or handle: using it calls m_onUse.</summary>
public class Switch : MonoBehaviour {
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public new string m_name = "";
    public Callback m_onUse;

    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
}

/// <summary>The cartography table: reading merges the table's map into the minimap, writing stores the minimap's shared data in the table's ZDO.</summary>
public class MapTable : MonoBehaviour {
    public Switch m_readSwitch, m_writeSwitch;
    ZNetView m_nview;

    void Awake() {
        m_nview = GetComponent<ZNetView>();
        m_readSwitch.m_onUse = (caller, user, item) => OnRead(caller, user, item, true);
        m_writeSwitch.m_onUse = OnWrite;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item, bool showMessage) {
        if (item != null || !m_nview.IsValid() || !Minimap.instance) return false;
        var data = m_nview.GetZDO().GetByteArray("data");
        var added = data != null && Minimap.instance.AddSharedMapData(data);
        if (showMessage && user is Player player) player.Message(MessageHud.MessageType.Center, added ? "$msg_mapsynced" : "$msg_mapnodata");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item) {
        if (item != null || !m_nview.IsValid() || !Minimap.instance) return false;
        var zdo = m_nview.GetZDO();
        m_nview.ClaimOwnership();
        zdo.Set("data", Minimap.instance.GetSharedMapData(zdo.GetByteArray("data")));
        if (user is Player player) player.Message(MessageHud.MessageType.Center, "$msg_mapsaved");
        return true;
    }
}

public class TombStone : MonoBehaviour {
}

/// <summary>A cart: in use while its load is open.</summary>
public class Vagon : MonoBehaviour {
    public Container m_container;

    public bool InUse() => m_container && m_container.IsInUse();
}
