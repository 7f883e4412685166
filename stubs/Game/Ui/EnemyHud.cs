// Stand-in for the game's EnemyHud (a name label over each creature near the player) and MessageHud (the top-left and centre messages).
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour {
    public static EnemyHud instance { get; private set; }
    public GameObject m_hudRoot, m_baseHud, m_baseHudBoss;
    public float m_maxShowDistance = 30f;
    Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    class HudData {
        public Character m_character;
        public GameObject m_gui;
        public TMP_Text m_name;
    }

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Adds a label for each living creature in range, moves it over the creature, drops those gone or out of range.</summary>
    void LateUpdate() {
        var player = Player.m_localPlayer;
        var camera = Utils.GetMainCamera();
        foreach (var character in Character.GetAllCharacters()) {
            if (OutOfSight(player, character) || character == player || m_huds.ContainsKey(character)) continue;
            var gui = Instantiate(character.IsBoss() ? m_baseHudBoss : m_baseHud, m_hudRoot.transform, false);
            gui.SetActive(true);
            m_huds.Add(character, new HudData { m_character = character, m_gui = gui, m_name = gui.transform.Find("Name").GetComponent<TMP_Text>() });
        }
        foreach (var hud in new List<HudData>(m_huds.Values)) {
            var character = hud.m_character;
            if (OutOfSight(player, character)) {
                Destroy(hud.m_gui);
                m_huds.Remove(character);
                continue;
            }
            hud.m_name.text = Localization.instance.Localize(character.GetHoverName());
            var screen = camera ? camera.WorldToScreenPoint(character.transform.position + Vector3.up * 2f) : Vector3.back;
            hud.m_gui.SetActive(screen.z > 0f);
            hud.m_gui.transform.position = new Vector3(screen.x, screen.y, 0f);
        }
    }

    /// <summary>A creature without a label: no local player, or the creature gone, dead or farther from the player than m_maxShowDistance.</summary>
    bool OutOfSight(Player player, Character character) => !player || !character || character.IsDead() ||
        Vector3.Distance(character.transform.position, player.transform.position) > m_maxShowDistance;
}

public class MessageHud : MonoBehaviour {
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance { get; private set; }
    public TMP_Text m_messageText, m_messageCenterText;
    public float m_messageTime = 4f;
    float m_topLeftUntil, m_centerUntil;
    /// <summary>The last messages shown, oldest first, for the host.</summary>
    internal readonly List<string> m_shown = new List<string>();

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) {
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_shown.Add(type + ": " + text);
        if (m_shown.Count > 20) m_shown.RemoveAt(0);
        var label = type == MessageType.Center ? m_messageCenterText : m_messageText;
        label.text = text;
        label.gameObject.SetActive(true);
        if (type == MessageType.Center) m_centerUntil = Time.time + m_messageTime;
        else m_topLeftUntil = Time.time + m_messageTime;
    }

    void Update() {
        if (m_messageText.gameObject.activeSelf && Time.time > m_topLeftUntil) m_messageText.gameObject.SetActive(false);
        if (m_messageCenterText.gameObject.activeSelf && Time.time > m_centerUntil) m_messageCenterText.gameObject.SetActive(false);
    }
}
