// Stand-in for the game's small UI helpers: UITooltip, ButtonTextColor, ButtonSfx, Chat, Console, AudioMan, ZCursor, PlatformPrefs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Shows a copy of its tooltip prefab with the topic and text while the pointer is over the object.</summary>
public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";
    static GameObject s_tooltip;
    static UITooltip s_owner;

    public void Set(string topic, string text) {
        m_topic = topic;
        m_text = text;
    }

    public void OnPointerEnter(PointerEventData eventData) {
        Close();
        if (!m_tooltipPrefab || string.IsNullOrEmpty(m_text)) return;
        var canvas = GetComponentInParent<Canvas>();
        s_tooltip = Instantiate(m_tooltipPrefab, canvas ? canvas.rootCanvas.transform : transform, false);
        s_tooltip.SetActive(true);
        s_owner = this;
        var texts = s_tooltip.GetComponentsInChildren<TMP_Text>(true);
        foreach (var text in texts) text.text = text.name == "Topic" ? Localization.instance.Localize(m_topic) : Localization.instance.Localize(m_text);
        s_tooltip.transform.position = eventData.position;
    }

    public void OnPointerExit(PointerEventData eventData) { if (s_owner == this) Close(); }

    void OnDisable() { if (s_owner == this) Close(); }

    static void Close() {
        if (s_tooltip) Destroy(s_tooltip);
        s_tooltip = null;
        s_owner = null;
    }
}

/// <summary>Recolours a button's label when the colour it applies changes (the button's interactable state, or its colour fields): its default colour, or the disabled colour while not interactable.</summary>
public class ButtonTextColor : MonoBehaviour {
    public Color m_disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);
    Color m_defaultColor;
    Color m_defaultMeshColor;
    Button m_button;
    TMP_Text m_textMesh;
    Color m_applied;

    void Awake() {
        m_button = GetComponent<Button>();
        m_textMesh = GetComponentInChildren<TMP_Text>(true);
        if (m_textMesh) m_defaultColor = m_defaultMeshColor = m_applied = m_textMesh.color;
    }

    void LateUpdate() {
        if (!m_textMesh) return;
        var color = m_button && !m_button.IsInteractable() ? m_disabledColor : m_defaultMeshColor;
        if (color == m_applied) return;
        m_applied = color;
        m_textMesh.color = color;
    }
}

/// <summary>The sounds a button plays (no audio is played here).</summary>
public class ButtonSfx : MonoBehaviour {
    public GameObject m_sfxPrefab, m_sfxPrefabVibrationOnly;
    public GameObject m_enterSfxPrefab, m_enterSfxPrefabVibrationOnly;
    public GameObject m_selectSfxPrefab, m_selectSfxPrefabVibrationOnly;
}

public class Chat : MonoBehaviour {
    public static Chat instance { get; private set; }
    public RectTransform m_chatWindow;

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The developer console, toggled with F5.</summary>
public class Console : MonoBehaviour {
    static Console s_instance;
    bool m_visible;

    public static bool IsVisible() => s_instance && s_instance.m_visible;

    void Awake() => s_instance = this;

    /// <summary>
    /// Only the visible flag is kept: unlike the game's console, nothing is drawn and no command
    /// can be typed or run.
    /// </summary>
    void Update() { if (ZInput.GetKeyDown(KeyCode.F5)) m_visible = !m_visible; }

    void OnDestroy() { if (s_instance == this) s_instance = null; }
}

public class AudioMan : MonoBehaviour {
    public static AudioMan instance { get; private set; }
    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_guiMixer;

    public static float GetSFXVolume() => PlatformPrefs.GetFloat("SfxVolume", 1f);

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }
}

public static class ZCursor {
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }

    public static void Show() => Cursor.visible = true;

    public static void Hide() => Cursor.visible = false;
}

/// <summary>The game's saved preferences: key=value lines in the persistent data folder.</summary>
public static class PlatformPrefs {
    static string s_path;
    static Dictionary<string, string> s_values;

    static Dictionary<string, string> Values {
        get {
            var path = Path.Combine(Application.persistentDataPath, "PlatformPrefs.txt");
            if (path == s_path) return s_values;
            s_path = path;
            s_values = File.Exists(path)
                ? File.ReadAllLines(path).Where(l => l.Contains('=')).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1))
                : new Dictionary<string, string>();
            return s_values;
        }
    }

    public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var value) ? value : defaultValue;

    public static float GetFloat(string key, float defaultValue = 0f) =>
        float.TryParse(GetString(key, null), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

    public static void SetString(string key, string value) {
        Values[key] = value;
        File.WriteAllLines(s_path, s_values.Select(p => p.Key + "=" + p.Value));
    }
}
