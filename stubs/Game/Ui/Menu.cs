// Stand-in for the game's pause menu: Escape opens it when nothing else is open; its buttons are linked for keyboard navigation.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Runs before the other screens' updates, so the Escape that closes them does not open the menu too.</summary>
[DefaultExecutionOrder(-100)]
public class Menu : MonoBehaviour {
    public static Menu instance { get; private set; }
    public GameObject m_root;
    public Button m_continueButton, m_settingsButton, m_logoutButton;

    void Awake() {
        instance = this;
        m_continueButton.onClick.AddListener(Hide);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsActive() => instance && instance.m_root.activeSelf;

    public void Show() => m_root.SetActive(true);

    public void Hide() => m_root.SetActive(false);

    void Update() {
        if (ZInput.GetKeyDown(KeyCode.Escape)) {
            if (IsActive()) Hide();
            else if (Player.m_localPlayer && !InventoryGui.IsVisible() && !Hud.IsPieceSelectionVisible() && !Console.IsVisible() && !Minimap.IsOpen()) Show();
        }
        if (IsActive()) UpdateNavigation();
    }

    /// <summary>Stacks the active buttons in sibling order and links each to the ones above and below it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateNavigation() {
        Button previous = null;
        var row = 0;
        foreach (var button in m_settingsButton.transform.parent.GetComponentsInChildren<Button>()) {
            ((RectTransform)button.transform).anchoredPosition = new Vector2(0f, -30f - 60f * row++);
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = previous;
            navigation.selectOnDown = null;
            button.navigation = navigation;
            if (previous) {
                var above = previous.navigation;
                above.selectOnDown = button;
                previous.navigation = above;
            }
            previous = button;
        }
    }
}
