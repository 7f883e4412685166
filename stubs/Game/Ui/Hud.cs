// Stand-in for the game's Hud and GuiBar: the resource bars, food slots, status effects and build info, read from the local player each frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Each frame, Update reads the local player and fills the health, stamina, eitr and adrenaline
/// bars, the food slots and the status effect row, then shows the build panel only while a piece is
/// selected and a build tool is held. Ctrl+F3 hides and shows the HUD. Status effect entries are
/// cloned from the template when more are shown and destroyed from the end when fewer are. Each
/// GuiBar sizes its bar to value over max, and a smooth-drain bar shrinks towards a lower value
/// over time.
/// </summary>
public class Hud : MonoBehaviour {
    public static Hud instance { get; private set; }
    static bool s_userHidden;
    static readonly int s_visible = Animator.StringToHash("Visible");

    public GameObject m_rootObject;
    public RectTransform m_healthPanel, m_staminaBar2Root, m_eitrBarRoot, m_adrenalineBarRoot, m_gpRoot;
    public GuiBar m_healthBarFast, m_healthBarSlow, m_staminaBar2Fast, m_staminaBar2Slow;
    public GuiBar m_eitrBarFast, m_eitrBarSlow, m_adrenalineBarFast, m_adrenalineBarSlow;
    public TMP_Text m_healthText, m_staminaText, m_eitrText, m_adrenalineText;
    public Animator m_staminaAnimator, m_eitrAnimator, m_adrenalineAnimator;
    public Image[] m_foodIcons;
    public TMP_Text[] m_foodTime;
    public RectTransform m_statusEffectListRoot, m_statusEffectTemplate;
    public float m_statusEffectSpacing = 55f;
    public BuildUi m_buildUi;
    public GameObject m_buildHud;
    public TMP_Text m_buildSelection, m_pieceDescription;
    public Image m_buildIcon;
    readonly List<RectTransform> m_statusEffects = new List<RectTransform>();
    readonly List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();

    void Awake() {
        instance = this;
        s_userHidden = false;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsUserHidden() => s_userHidden;

    public static bool InRadial() => false;

    public static bool IsPieceSelectionVisible() => instance && instance.m_buildUi && instance.m_buildUi.IsVisible();

    public bool IsVisible() => m_rootObject.activeSelf;

    /// <summary>Ctrl+F3 hides the HUD; the bars, texts and slots follow the local player.</summary>
    public void Update() {
        if (ZInput.GetKeyDown(KeyCode.F3) && ZInput.GetKey(KeyCode.LeftControl)) s_userHidden = !s_userHidden;
        var player = Player.m_localPlayer;
        m_rootObject.SetActive(player && !s_userHidden);
        m_buildUi.UpdateBuildMenu();
        if (!player) return;
        Bar(m_healthBarFast, m_healthBarSlow, m_healthText, player.GetHealth(), player.GetMaxHealth());
        Bar(m_staminaBar2Fast, m_staminaBar2Slow, m_staminaText, player.GetStamina(), player.GetMaxStamina());
        Bar(m_eitrBarFast, m_eitrBarSlow, m_eitrText, player.GetEitr(), player.GetMaxEitr());
        Bar(m_adrenalineBarFast, m_adrenalineBarSlow, m_adrenalineText, player.GetAdrenaline(), player.GetMaxAdrenaline());
        m_staminaAnimator.SetBool(s_visible, player.GetStamina() < player.GetMaxStamina());
        m_eitrAnimator.SetBool(s_visible, player.GetMaxEitr() > 0f && player.GetEitr() < player.GetMaxEitr());
        m_adrenalineAnimator.SetBool(s_visible, player.GetMaxAdrenaline() > 0f && player.GetAdrenaline() > 0f);
        UpdateFood(player);
        m_tempStatusEffects.Clear();
        m_tempStatusEffects.AddRange(player.GetSEMan().GetStatusEffects());
        UpdateStatusEffects(m_tempStatusEffects);
        var piece = m_buildUi.m_selectedPiece;
        m_buildHud.SetActive(piece && player.GetBuildTool());
        if (m_buildHud.activeSelf) SetupPieceInfo(piece);
    }

    /// <summary>A panel shows while its animator's "Visible" is set (the game's fade).</summary>
    void LateUpdate() {
        foreach (var animator in new[] { m_staminaAnimator, m_eitrAnimator, m_adrenalineAnimator })
            animator.GetComponent<CanvasGroup>().alpha = animator.GetBool(s_visible) ? 1f : 0f;
    }

    static void Bar(GuiBar fast, GuiBar slow, TMP_Text text, float value, float max) {
        fast.SetMaxValue(max);
        fast.SetValue(value);
        slow.SetMaxValue(max);
        slow.SetValue(value);
        text.text = Mathf.CeilToInt(value).ToString();
    }

    void UpdateFood(Player player) {
        var foods = player.GetFoods();
        for (var i = 0; i < m_foodIcons.Length; i++) {
            var food = i < foods.Count ? foods[i] : null;
            m_foodIcons[i].enabled = food != null;
            m_foodIcons[i].sprite = food?.m_item.GetIcon();
            m_foodIcons[i].color = food != null && food.CanEatAgain() ? new Color(1f, 1f, 1f, 0.6f) : Color.white;
            m_foodTime[i].text = food == null ? "" : food.m_time >= 60f ? Mathf.CeilToInt(food.m_time / 60f) + "m" : Mathf.CeilToInt(food.m_time) + "s";
        }
    }

    /// <summary>One entry (icon, name, time) per shown status effect, in a row from the list root.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateStatusEffects(List<StatusEffect> statusEffects) {
        var shown = statusEffects.FindAll(e => e && !e.m_hidden);
        while (m_statusEffects.Count > shown.Count) {
            var last = m_statusEffects[m_statusEffects.Count - 1];
            last.gameObject.SetActive(false);
            Destroy(last.gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        for (var i = 0; i < shown.Count; i++) {
            if (i == m_statusEffects.Count) {
                var entry = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot, false);
                entry.gameObject.SetActive(true);
                m_statusEffects.Add(entry);
            }
            var effect = shown[i];
            var rect = m_statusEffects[i];
            rect.name = effect.name;
            rect.anchoredPosition = new Vector2(i * m_statusEffectSpacing, 0f);
            rect.Find("Icon").GetComponent<Image>().sprite = effect.m_icon;
            rect.Find("Icon").GetComponent<Image>().color = effect.m_flashIcon && Mathf.Sin(Time.time * 10f) > 0f ? new Color(1f, 0.5f, 0.5f) : Color.white;
            rect.Find("Name").GetComponent<TMP_Text>().text = Localization.instance.Localize(effect.m_name);
            rect.Find("TimeText").GetComponent<TMP_Text>().text = effect.GetIconText();
        }
    }

    /// <summary>The selected building piece's name, description and icon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece) {
        m_buildSelection.text = piece ? Localization.instance.Localize(piece.m_name) : "";
        m_pieceDescription.text = piece ? Localization.instance.Localize(piece.m_description) : "";
        m_buildIcon.sprite = piece ? piece.m_icon : null;
    }
}

/// <summary>A bar whose fill width is value / max; a smooth bar drains towards a lower value over time.</summary>
public class GuiBar : MonoBehaviour {
    public RectTransform m_bar;
    public bool m_smoothDrain;
    public float m_smoothSpeed = 0.5f;
    float m_width, m_maxValue = 1f, m_value = 1f, m_smoothValue = 1f;

    void Awake() => m_width = m_bar.sizeDelta.x;

    public void SetMaxValue(float max) => m_maxValue = max;

    public void SetValue(float value) {
        m_value = m_maxValue > 0f ? Mathf.Clamp01(value / m_maxValue) : 0f;
        if (!m_smoothDrain || m_value > m_smoothValue) m_smoothValue = m_value;
        Apply();
    }

    public float GetSmoothValue() => m_smoothValue;

    void Update() {
        if (m_smoothValue > m_value) m_smoothValue = Mathf.Max(m_value, m_smoothValue - m_smoothSpeed * Time.deltaTime);
        Apply();
    }

    void Apply() => m_bar.sizeDelta = new Vector2(m_width * m_smoothValue, m_bar.sizeDelta.y);
}
