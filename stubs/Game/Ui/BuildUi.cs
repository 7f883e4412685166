// Stand-in for the game's hammer build menu: BuildUi with its category tabs and piece buttons (BuildUiPieceButton, ...).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class BuildUi : MonoBehaviour {
    public GameObject m_bar;
    public RectTransform m_pieceContent;
    public BuildUiPieceButton m_pieceButtonPrefab;
    public Button[] m_tabs;
    public float m_buttonSize = 64f;
    public int m_columns = 7;
    public Piece m_selectedPiece;
    ScrollRect m_pieceScrollRect;
    readonly List<BuildUiPieceButton> m_buttons = new List<BuildUiPieceButton>();

    void Awake() {
        m_pieceScrollRect = GetComponentInChildren<ScrollRect>(true);
        foreach (var tab in m_tabs) tab.onClick.AddListener(() => SelectTab(tab));
        SelectTab(m_tabs[0]);
    }

    /// <summary>The menu's object is active only while the menu is open.</summary>
    public bool IsVisible() => gameObject.activeSelf;

    /// <summary>Opens the menu on the local player's build tool: one button per piece of its table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu() {
        var tool = Player.m_localPlayer ? Player.m_localPlayer.GetBuildTool() : null;
        if (!tool) return;
        foreach (var old in m_buttons) { old.gameObject.SetActive(false); Destroy(old.gameObject); }
        m_buttons.Clear();
        foreach (var prefab in tool.m_pieces) {
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece) continue;
            var button = Instantiate(m_pieceButtonPrefab, m_pieceContent, false);
            button.name = prefab.name;
            button.gameObject.SetActive(true);
            var index = m_buttons.Count;
            ((RectTransform)button.transform).anchoredPosition = new Vector2(index % m_columns * m_buttonSize, -(index / m_columns) * m_buttonSize);
            button.m_piece = piece;
            button.GetComponent<Button>().onClick.AddListener(() => SelectPiece(piece));
            m_buttons.Add(button);
        }
        m_pieceContent.sizeDelta = new Vector2(m_pieceContent.sizeDelta.x, (m_buttons.Count + m_columns - 1) / m_columns * m_buttonSize);
        gameObject.SetActive(true);
        foreach (var button in m_buttons) button.UpdateRequirements();
    }

    public void Hide() => gameObject.SetActive(false);

    void SelectPiece(Piece piece) {
        m_selectedPiece = piece;
        foreach (var button in m_buttons) button.UpdateRequirements();
    }

    void SelectTab(Button selected) {
        foreach (var tab in m_tabs) tab.interactable = tab != selected;
    }

    /// <summary>The build key (right mouse) opens the menu while a build tool is held; it or Escape closes it. The Hud calls it each frame, since the closed menu's object is inactive.</summary>
    internal void UpdateBuildMenu() {
        if (IsVisible()) {
            if (ZInput.GetButtonDown("BuildMenu") || ZInput.GetKeyDown(KeyCode.Escape) || !Player.m_localPlayer || !Player.m_localPlayer.GetBuildTool()) Hide();
        } else if (ZInput.GetButtonDown("BuildMenu") && Player.m_localPlayer && Player.m_localPlayer.GetBuildTool() && !InventoryGui.IsVisible() && !Menu.IsActive()) {
            OpenBuildMenu();
        }
    }
}

/// <summary>One piece of the build menu: its icon, and the selection mark when it is the selected piece.</summary>
public class BuildUiPieceButton : MonoBehaviour {
    public Piece m_piece;
    public Image m_icon;
    public GameObject m_selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRequirements() {
        var menu = GetComponentInParent<BuildUi>(true);
        m_icon.sprite = m_piece ? m_piece.m_icon : null;
        m_selected.SetActive(m_piece && menu && menu.m_selectedPiece == m_piece);
    }
}

public class BuildUiTagButton : MonoBehaviour { }

public class BuildUiFavoritesDropdown : MonoBehaviour { }
