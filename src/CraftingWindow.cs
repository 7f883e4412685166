/*
 * Adds extra controls to the game's crafting panel in InventoryGui: a search strip above the
 * recipe list with filter and favorite buttons, a projects tab beside the crafting tab, and a
 * dropdown filter menu. The projects tab swaps the native recipe list and details for a scrollable
 * page of saved recipes, with batch controls and material totals. Update drives everything each
 * frame: it attaches to the current InventoryGui and tears down when that changes or CraftProjects
 * is inactive. It also tracks the local player and rebuilds CraftPlan previews every .55 s, or
 * sooner once Invalidate zeroes the deadline. _panel records which view is open, and only Switch
 * changes it. OnGUI draws IMGUI settings popups over the uGUI page or menu, and static members
 * expose state to other code through _instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace PlayerMapLayers;

sealed class CraftingWindow : MonoBehaviour
{
  /// <summary>
  /// Closed means neither the filter dropdown nor the projects page is shown; only one of the two
  /// can be open at a time.
  /// </summary>
  internal enum Panel
  {
    Closed,
    Filters,
    Projects
  }

  /// <summary>
  /// Only this class writes the search text: the input field's onValueChanged sets it and Clear
  /// resets it to "".
  /// </summary>
  internal static string Search { get; private set; } = "";
  /// <summary>
  /// Set in Awake and cleared in OnDestroy; every static member checks it first, so with no window
  /// they return false or do nothing.
  /// </summary>
  static CraftingWindow _instance;
  InventoryGui _gui;
  RectTransform _strip;
  RectTransform _page, _pageCanvas, _recipeDetail, _list, _pageTitle, _content, _viewport;
  RectTransform _projectTab, _upgrade;
  /// <summary>
  /// _upgradeOffset is the shift currently applied to the native upgrade tab to make room for the
  /// projects tab. _placedUpgrade is the position this class last gave that tab, used to notice
  /// when other code has moved it.
  /// </summary>
  Vector2 _upgradeOffset, _placedUpgrade;
  TMP_InputField _input;
  TMP_Text _perRecipe, _totalLabel, _empty, _materialsTitle, _status, _actionText, _closeLabel;
  TMP_Text _hint, _filtersLabel, _projectsLabel, _heart;
  Button _action, _favorite, _bookTab;
  ScrollRect _scrollList;
  Scrollbar _bar;
  TMP_Text _filterTitle, _filterClose, _orderTitle;
  CraftingWindow.PageGroup _recipesGroup, _detailsGroup, _woodGroup, _shadeGroup;
  UITooltip _gearTip, _favoriteTip;
  GameObject _tipPrefab;
  /// <summary>
  /// Row pool reused by FillPage. It grows to the largest number of projects seen and is emptied
  /// only by DisposePage, whose destroyed page owned the row objects.
  /// </summary>
  readonly List<BookRow> _rows = [];
  /// <summary>
  /// Pooled material name / held-and-required text pairs for the totals section, reused the same
  /// way as _rows.
  /// </summary>
  readonly List<(TMP_Text m, TMP_Text q)> _materials = [];
  /// <summary>
  /// _expanded shows each row's ingredient line and _totals shows the totals section; both start on
  /// and are flipped by the header buttons.
  /// </summary>
  bool _expanded = true, _totals = true;
  /// <summary>
  /// Snapshot of project entries with their orders, taken by BuildPreview in the same order that
  /// was passed to the CraftPlan in _preview.
  /// </summary>
  readonly List<(CraftProjects.Entry entry, CraftOrder order)> _favorites = [];
  HudPart _anchor;
  Image _wood, _surface, _detailSurface;
  FeatheredMapImage _softWood;
  /// <summary>
  /// _pageSize and _pageScale hold the last laid-out size and scale; UpdatePageAppearance lays the
  /// page out again only when one of them changes, and ShowPage zeroes _pageSize to force it.
  /// </summary>
  Vector2 _pageSize;
  float _pageScale;
  CraftingWindow.Panel _panel;
  /// <summary>
  /// _window is the IMGUI popup rectangle in scaled GUI units. _screen is the same area in pixels
  /// for CapturesPointer; setting it to default stops pointer capture until OnGUI recomputes it.
  /// </summary>
  Rect _window, _screen;
  bool _dragging;
  Vector2 _scroll;
  /// <summary>
  /// Unscaled time when Update next rebuilds the plans; Invalidate sets it to 0 so the rebuild
  /// happens on the next frame.
  /// </summary>
  float _previewAt;
  /// <summary>
  /// _preview covers all saved projects for the page; _selectedPlan covers only the selected recipe
  /// and is consulted by AfterRecipe.
  /// </summary>
  CraftPlan _preview, _selectedPlan;
  Recipe _selected;
  int _multiple;
  Player _owner;
  /// <summary>
  /// Also used as the page's scroll sensitivity, so one wheel step moves about one unit of this
  /// height.
  /// </summary>
  const float RowHeight = 32;
  /// <summary>
  /// True while the recipe list's top edge has been lowered to make room for the search strip;
  /// Reserve keeps this idempotent.
  /// </summary>
  bool _reserved;
  RectTransform _filterMenu, _filterViewport, _filterRows, _filterHeader;
  Button _filterButton;
  Image _filterWood;
  CanvasGroup _filterWoodAlpha;
  FeatheredMapImage _filterFeather;
  ScrollRect _filterScroll;
  CraftButtonCaption[] _filterCaptions;
  UITooltip _filterGear;
  HudPart _filterBody;
  /// <summary>
  /// Accessor for the private m_defaultMeshColor field of ButtonTextColor, read by
  /// UseNativeButtonStyle to get a native button's normal caption color.
  /// </summary>
  static readonly AccessTools.FieldRef<ButtonTextColor, Color> NormalInk =
    AccessTools.FieldRefAccess<ButtonTextColor, Color>("m_defaultMeshColor");

  /// <summary>
  /// Pins anchors and pivot to the parent's top-left, so top is measured downward. Box(r, 8, 5,
  /// 100, 28) puts r's top-left corner 8 px right and 5 px down, with a size of 100×28.
  /// </summary>
  static void Box(RectTransform r, float left, float top, float width, float height)
  {
    r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
    r.anchoredPosition = new Vector2(left, -top);
    r.sizeDelta = new Vector2(width, height);
  }

  /// <summary>
  /// Stretches r over its parent with pixel margins; the argument order is left, bottom, right,
  /// top, not the order Box uses.
  /// </summary>
  static void Inset(RectTransform r, float left, float bottom, float right, float top)
  {
    r.anchorMin = Vector2.zero;
    r.anchorMax = Vector2.one;
    r.offsetMin = new Vector2(left, bottom);
    r.offsetMax = new Vector2(-right, -top);
  }

  /// <summary>
  /// Builds on Label, then takes the font and material of the native recipe description so page
  /// text matches it. Rich text is off, so tags in names show literally.
  /// </summary>
  TMP_Text BookText(RectTransform parent, string name, float size,
    TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft)
  {
    TMP_Text text = Label(parent, name, size);
    text.font = _gui.m_recipeDecription.font;
    text.fontSharedMaterial = _gui.m_recipeDecription.fontSharedMaterial;
    text.alignment = alignment;
    text.richText = false;
    return text;
  }

  /// <summary>
  /// With no basis given, the native variant button is copied when it exists, otherwise the craft
  /// button; the caption comes back through the out parameter.
  /// </summary>
  Button BookButton(RectTransform parent, string name, Action click, out TMP_Text caption,
    Button basis = null)
  {
    RectTransform r = RectChild(parent, name);
    basis ??= _gui.m_variantButton ? _gui.m_variantButton : _gui.m_craftButton;
    Button button = MakeButton(r, basis, click, out caption);
    UseNativeButtonStyle(button, caption, basis);
    return button;
  }

  /// <summary>
  /// The gear icon is inset 7 px horizontally and 5 px vertically inside the button. The tooltip is
  /// returned so callers can set localized text on each refresh.
  /// </summary>
  UITooltip SettingsButton(RectTransform parent, Action click)
  {
    Button button = BookButton(parent, "Settings", click, out _);
    RectTransform gearRect = RectChild((RectTransform)button.transform, "Gear");
    Inset(gearRect, 7, 5, 7, 5);
    RawImage gear = gearRect.gameObject.AddComponent<RawImage>();
    gear.texture = WindowControls.GearTexture;
    gear.raycastTarget = false;
    return Tooltip(button.gameObject);
  }

  /// <summary>
  /// Shared by the projects page and the filter menu. The feathered frame is active only while edge
  /// &gt; 0. It takes the wood sprite's outer UVs so an atlas-packed sprite maps correctly,
  /// multiplies its alpha by opacity, and feathers 25 px per edge unit (edge .4 gives 10 px).
  /// </summary>
  static void ShowSoftFrame(FeatheredMapImage frame, Image wood, float opacity, float edge)
  {
    // Compares first so SetActive is not called on every frame this runs.
    if (frame.gameObject.activeSelf != (edge > 0))
    {
      frame.gameObject.SetActive(edge > 0);
    }

    // Without a sprite the frame stays active but keeps its previous texture and color.
    if (edge <= 0 || !wood.sprite)
    {
      return;
    }

    Vector4 outer = DataUtility.GetOuterUV(wood.sprite);
    frame.texture = wood.sprite.texture;
    frame.uvRect = Rect.MinMaxRect(outer.x, outer.y, outer.z, outer.w);
    Color color = wood.color;
    color.a *= opacity;
    frame.color = color;
    frame.SetFeather(25 * edge);
  }

  /// <summary>
  /// Looks for the native detail panel by the child name "Decription". Failing that, it climbs from
  /// the recipe icon to the direct child of m_crafting that contains it.
  /// </summary>
  void BuildPage()
  {
    _recipeDetail = _gui.m_crafting.Find("Decription") as RectTransform;
    if (!_recipeDetail && _gui.m_recipeIcon &&
        _gui.m_recipeIcon.transform.IsChildOf(_gui.m_crafting))
    {
      _recipeDetail = _gui.m_recipeIcon.rectTransform;
      // This loop ends because the IsChildOf test above guarantees m_crafting is an ancestor.
      while (_recipeDetail.parent != _gui.m_crafting)
      {
        _recipeDetail = (RectTransform)_recipeDetail.parent;
      }
    }

    Transform woodTransform = _gui.m_crafting.Find("Bkg");
    // Gives up when no detail panel or wood background is found, or when the climb landed on the
    // recipe list. _page then stays null, which keeps the projects tab hidden in Update and makes
    // Switch refuse Panel.Projects.
    if (!_recipeDetail || _recipeDetail == _list || !woodTransform ||
        !woodTransform.TryGetComponent(out _wood))
    {
      return;
    }

    // Each PageGroup records a native element's CanvasGroup state, so ShowPage can hide or fade it
    // and later restore it exactly.
    _recipesGroup = new(_list);
    _detailsGroup = new(_recipeDetail);
    _woodGroup = new(_wood.transform);
    if (_gui.m_crafting.Find("Darken") is Transform darken)
    {
      _shadeGroup = new(darken);
    }

    // The soft frame is placed as the next sibling after the wood, so it draws just above it, and
    // it copies the wood's rect so both cover the same area.
    RectTransform softFrame = RectChild(_gui.m_crafting, "PML crafting frame");
    softFrame.SetSiblingIndex(_wood.transform.GetSiblingIndex() + 1);
    RectTransform woodRect = _wood.rectTransform;
    softFrame.anchorMin = woodRect.anchorMin;
    softFrame.anchorMax = woodRect.anchorMax;
    softFrame.pivot = woodRect.pivot;
    softFrame.sizeDelta = woodRect.sizeDelta;
    softFrame.anchoredPosition = woodRect.anchoredPosition;
    _softWood = softFrame.gameObject.AddComponent<FeatheredMapImage>();
    _softWood.raycastTarget = false;
    softFrame.gameObject.SetActive(false);

    // A transparent Image over the middle 68% of a band near the top of the panel gives
    // NativePanelTitleDrag a raycast target. A clear Image still receives raycasts, which lets
    // that band drag the panel.
    _pageTitle = RectChild(_gui.m_crafting, "PML crafting title drag");
    _pageTitle.anchorMin = new(.16f, 1);
    _pageTitle.anchorMax = new(.84f, 1);
    _pageTitle.offsetMin = new(0, -62);
    _pageTitle.offsetMax = new(0, -3);
    Image titleImage = _pageTitle.gameObject.AddComponent<Image>();
    titleImage.color = Color.clear;
    _pageTitle.gameObject.AddComponent<NativePanelTitleDrag>().Panel = _anchor;

    // Stretched over m_crafting for now; UpdatePageAppearance later narrows its offsets to the
    // area covered by the list and details.
    _page = RectChild(_gui.m_crafting, "PML Craft List");
    _page.anchorMin = Vector2.zero;
    _page.anchorMax = Vector2.one;
    _page.gameObject.SetActive(false);

    // Inner canvas holding all page controls; it alone is scaled by the window scale, while _page
    // keeps its unscaled background.
    _pageCanvas = RectChild(_page, "Page");
    Inset(_pageCanvas, 0, 0, 0, 0);

    // The page background copies the detail panel's sprite, type and color so it reads as native
    // parchment; without a detail Image it falls back to a 25% black tint.
    _surface = _page.gameObject.AddComponent<Image>();
    _detailSurface = _recipeDetail.GetComponent<Image>();
    if (_detailSurface)
    {
      _surface.sprite = _detailSurface.sprite;
      _surface.type = _detailSurface.type;
      _surface.color = _detailSurface.color;
    }
    else
    {
      _surface.color = new(0, 0, 0, .25f);
    }

    // The gear toggles the projects settings popup; zeroing _screen ends pointer capture until
    // OnGUI measures the popup again.
    _gearTip = SettingsButton(_pageCanvas, () =>
    {
      WindowControls.Projects.Open = !WindowControls.Projects.Open;
      _screen = default;
    });

    // Close goes through the native crafting tab handler.
    BookButton(_pageCanvas, "Close", () => _gui.OnTabCraftPressed(), out _closeLabel);
    // Both toggles call Invalidate so the next Update rebuilds the preview and FillPage redraws
    // the check marks.
    BookButton(_pageCanvas, "Ingredients", () =>
    {
      _expanded = !_expanded;
      Invalidate();
    }, out _perRecipe);
    BookButton(_pageCanvas, "Totals", () =>
    {
      _totals = !_totals;
      Invalidate();
    }, out _totalLabel);

    // A Mask clips partially visible rows while the scroll frame remains
    // crafting-parchment colored rather than revealing a modal black surface.
    _viewport = RectChild(_pageCanvas, "Viewport");
    _viewport.gameObject.AddComponent<Image>().color = Color.clear;
    _viewport.gameObject.AddComponent<RectMask2D>();
    _scrollList = _viewport.gameObject.AddComponent<ScrollRect>();
    _scrollList.viewport = _viewport;
    _scrollList.horizontal = false;
    _scrollList.movementType = ScrollRect.MovementType.Clamped;
    _scrollList.scrollSensitivity = RowHeight;
    _content = RectChild(_viewport, "Rows");
    _content.anchorMin = new(0, 1);
    _content.anchorMax = Vector2.one;
    _content.pivot = new(0, 1);
    _scrollList.content = _content;
    // Clones the native recipe-list scrollbar for its look. A fresh onValueChanged drops listeners
    // copied with it, and AutoHide hides it whenever the rows fit.
    _bar = Instantiate(_gui.m_recipeListScroll, _pageCanvas, false);
    _bar.name = "List scrollbar";
    _bar.onValueChanged = new();
    _scrollList.verticalScrollbar = _bar;
    _scrollList.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

    // The empty message and materials heading are children of the scrolled content, so they scroll
    // with the rows.
    _empty = BookText(_content, "Empty", 18);
    _materialsTitle = BookText(_content, "Materials heading", 19);

    _status = BookText(_pageCanvas, "Status", 16, TextAlignmentOptions.Center);
    _status.textWrappingMode = TextWrappingModes.Normal;
    // Craft all doubles as cancel. While the queue runs it stops with a localized reason;
    // otherwise it queues the order of every saved project for the current owner.
    _action = BookButton(_pageCanvas, "Craft all", () =>
    {
      if (CraftQueue.Busy)
      {
        CraftQueue.Stop(L10n.Pick("Crafting interrupted", "Fabrication interrompue"));
      }
      else
      {
        CraftQueue.Start(CraftProjects.Entries(_owner).Select(e => e.Order()), 1, 0);
      }

      Invalidate();
    }, out _actionText, _gui.m_craftButton);
  }

  /// <summary>
  /// Showing hides the recipe list and details outright. The wood and darken are only captured so
  /// opacity can fade them. The crafting tab stays clickable as a way back.
  /// </summary>
  void ShowPage(bool show)
  {
    if (!_page)
    {
      return;
    }

    if (show)
    {
      _recipesGroup.Enter(true);
      _detailsGroup.Enter(true);
      _woodGroup.Enter(false);
      _shadeGroup?.Enter(false);
      _gui.m_tabCraft.interactable = true;
    }
    else
    {
      _recipesGroup.Leave();
      _detailsGroup.Leave();
      _woodGroup.Leave();
      _shadeGroup?.Leave();
      // Hiding restores the native convention that the current tab is not interactable. In upgrade
      // mode (see Upgrading) the crafting tab must stay clickable, so it is left alone.
      if (_gui && _gui.m_tabCraft.gameObject.activeSelf && !Upgrading(_gui))
      {
        _gui.m_tabCraft.interactable = false;
      }

      _softWood.gameObject.SetActive(false);
    }

    _page.gameObject.SetActive(show);
    _bookTab.interactable = !show;
    if (!show)
    {
      return;
    }

    // Scrolls back to the top; zeroing _pageSize makes UpdatePageAppearance lay the page out again
    // and refill it if a preview exists.
    _content.anchoredPosition = Vector2.zero;
    _pageSize = Vector2.zero;
    UpdatePageAppearance();
  }

  /// <summary>
  /// PageGroup.Dispose removes only CanvasGroups that this class added. The pools are cleared
  /// because their objects were children of the destroyed page.
  /// </summary>
  void DisposePage()
  {
    _recipesGroup?.Dispose();
    _detailsGroup?.Dispose();
    _woodGroup?.Dispose();
    _shadeGroup?.Dispose();
    if (_page)
    {
      Destroy(_page.gameObject);
    }

    if (_pageTitle)
    {
      Destroy(_pageTitle.gameObject);
    }

    if (_softWood)
    {
      Destroy(_softWood.gameObject);
    }

    _page = null;
    _shadeGroup = null;
    _rows.Clear();
    _materials.Clear();
  }

  /// <summary>
  /// Places the page over the union of the native list and details, in m_crafting's local space.
  /// The left edge comes from the list, the bottom from the lower of the two, and the top-right
  /// from the details.
  /// </summary>
  void UpdatePageAppearance()
  {
    RectTransform crafting = _gui.m_crafting;
    Vector2 toCrafting(Vector3 point) => crafting.InverseTransformPoint(point);
    Vector2 listMin = toCrafting(_list.TransformPoint(_list.rect.min));
    Vector2 detailsMax = toCrafting(_recipeDetail.TransformPoint(_recipeDetail.rect.max));
    Vector2 detailsMin = toCrafting(_recipeDetail.TransformPoint(_recipeDetail.rect.min));
    Vector2 margin = new(listMin.x, Mathf.Min(detailsMin.y, listMin.y));
    Vector2 inside = detailsMax - crafting.rect.max;
    // Offsets are written only when they differ by more than a tiny squared distance, which avoids
    // dirtying the layout every frame.
    if ((_page.offsetMin - (margin - crafting.rect.min)).sqrMagnitude > 1e-4f)
    {
      _page.offsetMin = margin - crafting.rect.min;
    }

    if ((_page.offsetMax - inside).sqrMagnitude > 1e-4f)
    {
      _page.offsetMax = inside;
    }

    WindowControls control = WindowControls.Projects;
    float scale = control.Scale;
    float opacity = control.Opacity;
    float edge = control.Feather.Value;
    // With feathering on, the wood is faded to 0 and ShowSoftFrame draws the feathered copy
    // instead; the shade and page surface follow the plain opacity.
    _woodGroup.Fade(edge > 0 ? 0 : opacity);
    _shadeGroup?.Fade(opacity);
    if (_detailSurface)
    {
      if (_surface.sprite != _detailSurface.sprite)
      {
        _surface.sprite = _detailSurface.sprite;
      }

      Color color = _detailSurface.color;
      color.a *= opacity;
      _surface.color = color;
    }

    ShowSoftFrame(_softWood, _wood, opacity, edge);
    // The page is laid out again only after a size or scale change. The canvas gets sizeDelta =
    // size·(1/scale − 1) so that, once scaled, it still fills the page. A 600 px page at scale 1.5
    // gets −200, a 400 px canvas that scales back to 600.
    if ((_page.rect.size - _pageSize).sqrMagnitude > 1e-4f ||
        !Mathf.Approximately(scale, _pageScale))
    {
      _pageSize = _page.rect.size;
      _pageScale = scale;
      _pageCanvas.localScale = new(scale, scale, 1);
      _pageCanvas.sizeDelta = _pageSize * (1 / scale - 1);
      _pageCanvas.anchoredPosition = Vector2.zero;
      float width = _pageCanvas.rect.width;
      float height = _pageCanvas.rect.height;
      Box((RectTransform)_pageCanvas.Find("Settings"), width - 105, 5, 30, 28);
      Box((RectTransform)_closeLabel.transform.parent, width - 71, 5, 64, 28);
      // The two toggles split what remains after the gear and Close. At width 400, half is 139.5:
      // Ingredients spans 8–147.5, Totals 151.5–291, the gear 295–325 and Close 329–393.
      float half = (width - 121) / 2;
      Box((RectTransform)_perRecipe.transform.parent, 8, 5, half, 28);
      Box((RectTransform)_totalLabel.transform.parent, 12 + half, 5, half, 28);
      // The 24 px right inset leaves a lane for the scrollbar, which sits 6–18 px from the right
      // edge; the 82/83 px bottom margins keep the rows clear of the status line and action
      // button.
      Inset(_viewport, 10, 82, 24, 41);
      // The native vertical Scrollbar reserves its own lane inside the list
      // rectangle. Pin its right edge one native gutter from the pane and let
      // Unity size its grab from the exact viewport and content extents.
      RectTransform barTransform = (RectTransform)_bar.transform;
      barTransform.anchorMin = new(1, 0);
      barTransform.anchorMax = Vector2.one;
      barTransform.offsetMin = new(-18, 83);
      barTransform.offsetMax = new(-6, -41);
      Box(_status.rectTransform, 8, height - 78, width - 16, 30);
      Box((RectTransform)_action.transform, 8, height - 44, width - 16, 38);
      if (_preview != null)
      {
        FillPage();
      }
    }

    // Craft all stays clickable while the queue runs, so it can cancel. Otherwise the preview must
    // be ready and computed since the last Invalidate (_previewAt > 0), and CraftList.Timer must
    // report a negative value, the same test that gates the search field.
    _action.interactable = CraftQueue.Busy ||
      (_preview?.Ready == true && _previewAt > 0 && CraftList.Timer.Invoke(_gui) < 0);
  }

  /// <summary>
  /// Builds one pooled row. Its button lambdas capture the row, not an entry, so they act on
  /// whichever Entry FillPage assigned most recently.
  /// </summary>
  BookRow AddRow()
  {
    BookRow row = new() { Root = RectChild(_content, "Favorite") };
    row.Icon = RectChild(row.Root, "Icon").gameObject.AddComponent<Image>();
    row.Icon.preserveAspect = true;
    row.Icon.raycastTarget = false;
    row.Name = BookText(row.Root, "Name", 21);
    row.Lots = BookText(row.Root, "Batches", 16);
    row.Count = BookText(row.Root, "Count", 18, TextAlignmentOptions.Center);
    row.Less = BookButton(row.Root, "Minus", () => ChangeCount(row, -1), out TMP_Text less);
    less.text = "−";
    row.More = BookButton(row.Root, "Plus", () => ChangeCount(row, 1), out TMP_Text more);
    more.text = "+";
    row.LessTip = Tooltip(row.Less.gameObject);
    row.MoreTip = Tooltip(row.More.gameObject);
    row.Remove = BookButton(row.Root, "Remove",
      () =>
      {
        CraftProjects.Remove(_owner, row.Entry);
        Invalidate();
      }, out row.RemoveLabel);
    row.Ingredients = BookText(row.Root, "Materials", 16);
    row.Ingredients.textWrappingMode = TextWrappingModes.Normal;
    return row;
  }

  /// <summary>
  /// Ignored while the queue runs. The entry is looked up again by Id and Item because the row
  /// holds a snapshot that may be stale. Nothing changes when the found entry has fewer than 1
  /// batch, or when adding would pass int.MaxValue.
  /// </summary>
  void ChangeCount(BookRow row, int delta)
  {
    if (CraftQueue.Busy)
    {
      return;
    }

    var current = CraftProjects.Entries(_owner).FirstOrDefault(e =>
      e.Id == row.Entry.Id && e.Item == row.Entry.Item);
    if (current.Batches < 1 ||
      (delta > 0 && current.Batches == int.MaxValue))
    {
      return;
    }

    CraftProjects.SetBatches(_owner, current, current.Batches + delta);
    Invalidate();
  }

  /// <summary>
  /// Lays rows out top-down with y as a running offset; width subtracts the viewport's 10 + 24 px
  /// side insets, with a floor of 1.
  /// </summary>
  void FillPage()
  {
    float width = Mathf.Max(1, _pageCanvas.rect.width - 34);
    float y = 2;

    _gearTip.m_text = L10n.Pick("Window settings", "Réglages de cette fenêtre");
    _closeLabel.text = L10n.Pick("Close", "Fermer");
    _perRecipe.text = (_expanded ? "✓ " : "") + L10n.Pick("Per recipe", "Par recette");
    _totalLabel.text = (_totals ? "✓ " : "") + L10n.Pick("Total materials", "Total des matériaux");
    _empty.text = _favorites.Count == 0
      ? L10n.Pick("Select a recipe and click the heart to save it here.",
          "Sélectionne une recette et clique sur le cœur pour la retrouver ici.")
      : "";
    _empty.textWrappingMode = TextWrappingModes.Normal;
    Box(_empty.rectTransform, 2, y, width - 4, 56);
    // Walks the larger of the pool and the project list: missing rows are created, and rows beyond
    // the projects are hidden and skipped.
    for (int i = 0; i < Math.Max(_rows.Count, _favorites.Count); i++)
    {
      if (i >= _rows.Count)
      {
        _rows.Add(AddRow());
      }

      BookRow row = _rows[i];
      row.Root.gameObject.SetActive(i < _favorites.Count);
      if (i >= _favorites.Count)
      {
        continue;
      }

      var (recipeRow, target) = _favorites[i];
      row.Entry = recipeRow;
      Recipe recipe = target.Recipe;
      CraftPlan.Estimate info = null;
      if (recipe)
      {
        // The estimate is missing when the order has no recipe or the plan has no entry for it;
        // later text then falls back to "Recipe unavailable".
        _preview.PerRecipe.TryGetValue(recipe, out info);
      }

      string label = Localization.instance.Localize(recipeRow.Label);
      // Names carry the per-craft output only above one, e.g. "×3"; a single output adds nothing.
      row.Name.text = label + (info is { Output: > 1 } ? " ×" + info.Output : "");
      row.Icon.sprite = recipe ? recipe.m_item.m_itemData.GetIcon() : null;
      // The icon is disabled when there is no sprite, since an Image without one draws a plain
      // rectangle.
      row.Icon.enabled = row.Icon.sprite;
      row.Lots.text = L10n.Pick("Batches", "Lots");
      row.Count.text = recipeRow.Batches.ToString(L10n.Culture(L10n.Current));
      row.LessTip.m_text = string.Format(L10n.Pick("Remove one batch of {0}",
        "Retirer un lot de {0}"), label);
      row.MoreTip.m_text = string.Format(L10n.Pick("Add one batch of {0}",
        "Ajouter un lot de {0}"), label);
      row.Less.interactable = !CraftQueue.Busy && recipeRow.Batches > 1;
      row.More.interactable = !CraftQueue.Busy && recipeRow.Batches < int.MaxValue;
      row.Remove.interactable = !CraftQueue.Busy;
      row.RemoveLabel.text = L10n.Pick("Remove", "Retirer");
      float extra = Mathf.Max(0, row.Count.text.Length - 4) * 8;
      bool stack = width - extra < 435;
      float controlTop = stack ? 34 : 0;
      Box(row.Icon.rectTransform, 0, 0, 29, 30);
      // In stacked layout the name leaves room only for Remove (110 px); otherwise it also leaves
      // the 219 + extra px block holding the batch controls.
      Box(row.Name.rectTransform, 34, 0, width - (stack ? 110 : 260 + extra), 31);
      float controlLeft = stack ? 34 : width - 219 - extra;
      Box(row.Lots.rectTransform, controlLeft, controlTop, 41, 30);
      Box((RectTransform)row.Less.transform, controlLeft + 41, controlTop, 27, 29);
      Box(row.Count.rectTransform, controlLeft + 70, controlTop, 40 + extra, 29);
      Box((RectTransform)row.More.transform, controlLeft + 112 + extra, controlTop, 27, 29);
      Box((RectTransform)row.Remove.transform, width - 74, 0, 74, 29);
      string ingredients = "";
      if (_expanded)
      {
        ingredients = info == null
          ? L10n.Pick("Recipe unavailable", "Recette indisponible")
          : string.Join("   ·   ", info.Costs.Select(c =>
              Localization.instance.Localize(c.Key) + " ×" + c.Value));
        // For recipes that need only one ingredient, a second line lists the alternatives joined
        // by "or". It skips empty slots, upgrade-only resources and entries whose amount for level
        // 1 is zero.
        if (recipe && recipe.m_requireOnlyOneIngredient)
        {
          string alternatives = string.Join(" " + L10n.Pick("or", "ou") + " ",
            recipe.m_resources.Where(c =>
              c?.m_resItem && !c.m_upgraderResource && c.GetAmount(1) > 0).Select(c =>
              Localization.instance.Localize(c.m_resItem.m_itemData.m_shared.m_name) + " ×" +
              c.GetAmount(1)));
          ingredients += "\n" + alternatives;
        }
      }

      row.Ingredients.text = ingredients;
      // Height comes from TextMeshPro's preferred height at the wrap width with an effectively
      // unbounded limit, rounded up plus 4 px. Each row is controlTop + 35 + that height, so an
      // unstacked row with 40 px of text is 79 px and the next row starts 85 px lower.
      float ingredientsHeight = ingredients.Length > 0
        ? Mathf.Ceil(row.Ingredients.GetPreferredValues(ingredients, width - 40, 10000).y) + 4
        : 0;
      Box(row.Ingredients.rectTransform, 34, controlTop + 31, width - 38, ingredientsHeight);
      float height = controlTop + 35 + ingredientsHeight;
      Box(row.Root, 0, y, width, height);
      y += height + 6;
    }

    // Totals appear only when enabled, with at least one project and at least one material in the
    // plan's totals.
    bool totals = _totals && _favorites.Count > 0 && _preview.Total.Count > 0;
    _materialsTitle.gameObject.SetActive(totals);
    int used = 0;
    if (totals)
    {
      _materialsTitle.text = L10n.Pick("Materials held / required",
        "Matériaux disponibles / requis");
      Box(_materialsTitle.rectTransform, 2, y + 5, width - 4, 28);
      y += 35;
      // Materials are sorted by localized name using a case-insensitive comparer for the current
      // culture, so the order follows the player's language.
      foreach (var pair in _preview.Total.OrderBy(
        p => Localization.instance.Localize(p.Key),
        StringComparer.Create(L10n.Culture(L10n.Current), true)))
      {
        if (used == _materials.Count)
        {
          _materials.Add((BookText(_content, "Material", 18), BookText(
            _content, "Available", 18, TextAlignmentOptions.MidlineRight)));
        }

        var line = _materials[used++];
        line.m.gameObject.SetActive(true);
        line.q.gameObject.SetActive(true);
        int have = _preview.Owned.TryGetValue(pair.Key, out int owned) ? owned : 0;
        line.m.text = Localization.instance.Localize(pair.Key);
        line.q.text = have + " / " + pair.Value;
        // Held amounts below the requirement turn a warm orange; otherwise the text is white.
        line.q.color = have < pair.Value
          ? new(1f, .64f, .47f)
          : Color.white;
        Box(line.m.rectTransform, 12, y, width * .55f, 24);
        Box(line.q.rectTransform, width * .56f, y, width * .44f - 10, 24);
        y += 25;
      }
    }

    // Hides pooled material lines left over from a longer earlier list.
    for (; used < _materials.Count; used++)
    {
      _materials[used].m.gameObject.SetActive(false);
      _materials[used].q.gameObject.SetActive(false);
    }

    // The content gets at least 60 px when empty so the wrapped empty-page message has room to
    // show.
    _content.sizeDelta = new(0, Mathf.Max(
      y + 6,
      _favorites.Count == 0 ? 60 : 0));
    _status.text = CraftQueue.HasProgress ? CraftQueue.Status : "";
    // When idle with projects that cannot all be crafted, the plan's reason is appended to any
    // queue status, separated by a middle dot.
    if (!CraftQueue.Busy && _favorites.Count > 0 && !_preview.Ready)
    {
      _status.text = (_status.text.Length > 0 ? _status.text + " · " : "") + _preview.Problem;
    }

    _actionText.text =
      CraftQueue.Busy ? Localization.instance.Localize("$menu_cancel") : CraftProjects.BatchTitle;
  }

  /// <summary>
  /// True while the search field has keyboard focus.
  /// </summary>
  internal static bool Typing => _instance && _instance._input && _instance._input.isFocused;
  /// <summary>
  /// Mouse y is flipped to the top-left origin used by _screen; a default _screen has zero size and
  /// never contains the pointer.
  /// </summary>
  internal static bool CapturesPointer => _instance && _instance.Popup &&
    _instance._screen.Contains(new Vector2(Input.mousePosition.x,
      Screen.height - Input.mousePosition.y));
  internal static bool InBook(InventoryGui gui) =>
    _instance && _instance._gui == gui && _instance._panel == Panel.Projects;

  /// <summary>
  /// True in upgrade mode: the native upgrade tab is visible and non-interactable, the state the
  /// game gives its current tab.
  /// </summary>
  internal static bool Upgrading(InventoryGui gui) =>
    gui.m_tabUpgrade.gameObject.activeSelf && !gui.m_tabUpgrade.interactable;

  void Awake() => _instance = this;
  void OnDestroy()
  {
    Clear();
    _instance = null;
  }

  internal static void Invalidate()
  {
    if (_instance)
    {
      _instance._previewAt = 0;
    }
  }

  /// <summary>
  /// True when the settings popup of the open panel is showing. ShowingPopup below also counts the
  /// filter dropdown alone.
  /// </summary>
  bool Popup => (_panel == Panel.Filters && WindowControls.Filters.Open) ||
    (_panel == Panel.Projects && WindowControls.Projects.Open);
  internal static bool ShowingPopup =>
    _instance && (_instance._panel == Panel.Filters || _instance.Popup);
  internal static void Open(Panel panel)
  {
    if (_instance)
    {
      _instance.Switch(panel);
    }
  }

  /// <summary>
  /// The only place _panel changes. Each target is validated first, and a refused request leaves
  /// the current panel untouched.
  /// </summary>
  void Switch(Panel panel)
  {
    if (_panel == panel)
    {
      return;
    }

    if (panel == Panel.Filters && (!_filterMenu || !_filterButton.IsInteractable() ||
        !_gui.InCraftTab()))
    {
      return;
    }

    // Projects needs the page, a visible crafting tab, and either an idle crafting timer (Timer <
    // 0) or a running queue; && binds tighter than ||, so the timer test applies only when the
    // queue is idle.
    if (panel == Panel.Projects && (!_gui || !_page || !_gui.m_tabCraft.gameObject.activeSelf ||
        CraftList.Timer.Invoke(_gui) >= 0 && !CraftQueue.Busy))
    {
      return;
    }

    // Opening projects first moves to the crafting tab and drops search focus so typing stops
    // going to the hidden field.
    if (panel == Panel.Projects)
    {
      if (!_gui.InCraftTab())
      {
        _gui.OnTabCraftPressed();
      }

      if (_input && _input.isFocused)
      {
        _input.DeactivateInputField();
      }
    }

    bool wasBook = _panel == Panel.Projects;
    _panel = panel;
    _scroll = Vector2.zero;
    _screen = default;
    _dragging = false;
    // Both settings popups close on every switch, so a reopened panel starts with its options
    // hidden.
    WindowControls.Projects.Open = false;
    WindowControls.Filters.Open = false;
    // The page is shown or hidden only on entering or leaving projects; switching between Closed
    // and Filters leaves the native groups alone.
    if (wasBook || panel == Panel.Projects)
    {
      ShowPage(panel == Panel.Projects);
    }

    if (_filterMenu)
    {
      _filterMenu.gameObject.SetActive(panel == Panel.Filters);
      if (panel == Panel.Filters)
      {
        // The dropdown is moved to the last sibling so it draws above the rest of the crafting
        // panel, then laid out and scrolled to the top.
        _filterMenu.SetAsLastSibling();
        UpdateFilterMenu(opened: true);
        _filterScroll.verticalNormalizedPosition = 1;
      }
    }

    Invalidate();
  }

  /// <summary>
  /// Closes one layer per call: filter settings, then the filter dropdown, otherwise the projects
  /// settings popup.
  /// </summary>
  internal static void DismissPopup()
  {
    if (!_instance)
    {
    }
    else if (_instance._panel == Panel.Filters && WindowControls.Filters.Open)
    {
      _instance.ToggleFilterSettings();
    }
    else if (_instance._panel == Panel.Filters)
    {
      Open(Panel.Closed);
    }
    else
    {
      WindowControls.Projects.Open = false;
      _instance._screen = default;
    }
  }

  /// <summary>
  /// Requires the local player, a visible inventory with an active crafting panel, and none of the
  /// native skills, text, trophy or achievement panels open.
  /// </summary>
  static bool Visible(InventoryGui gui) => gui && Player.m_localPlayer &&
    InventoryGui.IsVisible() && gui.m_crafting && gui.m_crafting.gameObject.activeInHierarchy &&
    !gui.IsSkillsPanelOpen && !gui.IsTextPanelOpen && !gui.IsTrophisPanelOpen &&
    !gui.IsAchievementsPanelOpen;

  void Update()
  {
    // Runs before any check so the queue keeps advancing even while the window is detached or
    // hidden.
    CraftQueue.Tick();
    InventoryGui gui = InventoryGui.instance;
    // A different InventoryGui instance tears everything down; the next frame attaches to the new
    // one. "is not null" also counts references the engine has destroyed since, so leaving the
    // world still clears what was built there.
    if (!CraftProjects.Active || !gui || _gui is not null && _gui != gui)
    {
      if (_strip is not null || _gui is not null)
      {
        Clear();
      }

      return;
    }

    if (!Visible(gui))
    {
      if (_panel != Panel.Closed)
      {
        Open(Panel.Closed);
      }

      // Dropping the owner while hidden means the next visible frame takes the owner branch below,
      // even for the same player. That clears the search, favorites and preview.
      _owner = null;
      return;
    }

    if (!ReferenceEquals(_owner, Player.m_localPlayer))
    {
      _owner = Player.m_localPlayer;
      _preview = null;
      _favorites.Clear();
      CraftQueue.ClearNotice();
      if (_input && Search.Length > 0)
        _input.text = "";
      Invalidate();
    }

    // Attaches lazily; the second check covers Attach giving up because the panel has no
    // RecipeList child.
    if (!_strip)
    {
      Attach(gui);
    }

    if (!_strip)
    {
      return;
    }

    // The projects page closes when the crafting tab disappears or the game enters upgrade mode.
    if (InBook(gui) && (!gui.m_tabCraft.gameObject.activeSelf || Upgrading(gui)))
    {
      Open(Panel.Closed);
    }

    bool crafting = gui.InCraftTab();
    // The strip shows only on the crafting tab, and Reserve moves the list edge to match.
    if (_strip.gameObject.activeSelf != crafting)
    {
      _strip.gameObject.SetActive(crafting);
      Reserve(crafting);
    }

    _projectTab.gameObject.SetActive(_page && gui.m_tabCraft.gameObject.activeSelf);
    _projectsLabel.text = CraftProjects.Title;
    _bookTab.interactable = !InBook(gui) &&
      (CraftList.Timer.Invoke(gui) < 0 || CraftQueue.Busy);
    if (InBook(gui))
    {
      gui.m_tabCraft.interactable = true;
    }

    // Without a HorizontalLayoutGroup the tabs are placed by hand. The projects tab sits 2 px
    // right of the crafting tab, and the upgrade tab is pushed right by the projects tab's width
    // plus 2 while both are visible.
    if (!_projectTab.parent.GetComponent<HorizontalLayoutGroup>())
    {
      RectTransform craftTab = (RectTransform)gui.m_tabCraft.transform;
      _projectTab.anchorMin = craftTab.anchorMin;
      _projectTab.anchorMax = craftTab.anchorMax;
      _projectTab.pivot = craftTab.pivot;
      _projectTab.anchoredPosition = craftTab.anchoredPosition + Vector2.right * (craftTab.rect.width + 2);
      Vector2 offset = _projectTab.gameObject.activeSelf &&
        gui.m_tabUpgrade.gameObject.activeSelf
        ? Vector2.right * (_projectTab.rect.width + 2)
        : Vector2.zero;
      if (offset != _upgradeOffset || _upgrade.anchoredPosition != _placedUpgrade)
      {
        // When the upgrade tab is still where this class left it, the old offset is removed before
        // the new one is added. When other code moved it, that new position becomes the base.
        // Placed at 200 with a 152 offset, it moves to 352; when the offset goes back to 0, it
        // returns to 200.
        Vector2 current = _upgrade.anchoredPosition == _placedUpgrade
          ? _placedUpgrade - _upgradeOffset
          : _upgrade.anchoredPosition;
        _upgrade.anchoredPosition = _placedUpgrade = current + offset;
        _upgradeOffset = offset;
      }
    }

    if (!crafting)
    {
      if (_panel != Panel.Closed)
      {
        Open(Panel.Closed);
      }

      return;
    }

    // Labels are reassigned every frame so a language change shows without rebuilding.
    _hint.text = L10n.Pick("Search items", "Rechercher");
    _filtersLabel.text = CraftProjects.FilterTitle;
    Recipe selected = CraftList.Selected(gui);
    bool favorite = selected && CraftProjects.Has(_owner, selected);
    _favorite.interactable = selected && !CraftQueue.Busy;
    _heart.text = favorite ? "♥" : "♡";
    // A saved recipe gets a filled heart, in the appearance palette's ink when a palette is set,
    // else warm orange; an unsaved one gets a white outline heart.
    _heart.color = favorite
      ? WindowAppearance.Palette > 0
        ? (Color)WindowAppearance.Ink(WindowAppearance.Palette)
        : new(1, .7f, .36f)
      : Color.white;
    _favoriteTip.m_text = favorite
      ? L10n.Pick("Remove from craft list", "Retirer de la liste de fabrication")
      : L10n.Pick("Add to craft list", "Ajouter à la liste de fabrication");
    // Search and filters are locked while the queue runs or the native crafting timer is active.
    _input.interactable = !CraftQueue.Busy && CraftList.Timer.Invoke(gui) < 0;
    _filterButton.interactable = _input.interactable;
    if (_panel == Panel.Filters)
    {
      // The dropdown closes when its button becomes disabled or on a click outside both the menu
      // and its button.
      if (!_filterButton.interactable || PressedOutsideFilters())
      {
        Open(Panel.Closed);
      }
      else
      {
        UpdateFilterMenu();
      }
    }

    int multiple = CraftQueue.Multiplier(gui);
    // Plans are rebuilt when the selection or multiplier changes, or when the .55 s deadline
    // passes. Nearby chests are scanned only with the chest option on and a selection or open
    // projects page.
    if (_selected != selected || _multiple != multiple || Time.unscaledTime >= _previewAt)
    {
      _selected = selected;
      _multiple = multiple;
      _previewAt = Time.unscaledTime + .55f;
      var chests = CraftProjects.Chests.Value && (selected || _panel == Panel.Projects)
        ? CraftChests.Nearby(_owner)
        : new List<Container>();
      // A plan for the selected recipe is made only when chests could matter. That means the chest
      // option is on, the player is not at a runic station, the player lacks the requirements with
      // their own inventory, and the queue is idle.
      _selectedPlan = selected && CraftProjects.Chests.Value && !RunicStorage.AtStation(_owner) &&
          !_owner.HaveRequirements(selected, false, 1, multiple) && !CraftQueue.Busy
        ? new CraftPlan(_owner, [ selected ], chests, multiple)
        : null;
      if (_panel == Panel.Projects)
      {
        BuildPreview(chests);
      }
    }

    // While projects are open the page is refreshed every frame, so fades, scale and the action
    // button follow settings immediately.
    if (_panel == Panel.Projects)
      UpdatePageAppearance();
  }

  /// <summary>
  /// Snapshots every project with its order and builds one CraftPlan over all orders together, then
  /// refills the page from that snapshot.
  /// </summary>
  void BuildPreview(List<Container> chests)
  {
    _favorites.Clear();
    foreach (var entry in CraftProjects.Entries(_owner))
    {
      _favorites.Add((entry, entry.Order()));
    }

    _preview = new CraftPlan(_owner, _favorites.Select(f => f.order), chests);
    FillPage();
  }

  /// <summary>
  /// Acts only for the attached gui on the crafting tab with the crafting timer idle. A running
  /// queue disables the native craft button.
  /// </summary>
  internal static void AfterRecipe(InventoryGui gui)
  {
    CraftingWindow w = _instance;
    if (!w || !CraftProjects.Active || w._gui != gui || !gui.InCraftTab() ||
        CraftList.Timer.Invoke(gui) >= 0)
    {
      return;
    }

    if (CraftQueue.Busy)
    {
      gui.m_craftButton.interactable = false;
      return;
    }

    // The cached plan may enable crafting only when it is ready and still matches the current
    // selection and multiplier, so a stale plan cannot unlock a different recipe or amount.
    if (!CraftProjects.Chests.Value ||
        w._selectedPlan?.Ready != true ||
        w._selected != CraftList.Selected(gui) ||
        w._multiple != CraftQueue.Multiplier(gui))
    {
      return;
    }

    gui.m_craftButton.interactable = true;
    gui.m_craftButton.GetComponent<UITooltip>().m_text = CraftProjects.SourceTitle;
  }

  /// <summary>
  /// The strip hangs above the list top (bottom pivot at the top anchor), so lowering the list's
  /// top by 32 px carries the strip down into the space that was freed.
  /// </summary>
  void Reserve(bool on)
  {
    if (!_list || _reserved == on)
    {
      return;
    }

    const int StripHeight = 32;
    _list.offsetMax += Vector2.up * (on ? -StripHeight : StripHeight);
    _reserved = on;
  }

  /// <summary>
  /// Switch runs first while the page still exists, so ShowPage restores the native groups before
  /// DisposePage destroys the page.
  /// </summary>
  void Clear()
  {
    Switch(Panel.Closed);
    DisposePage();
    DisposeFilterMenu();
    Reserve(false);
    if (_strip)
    {
      Destroy(_strip.gameObject);
    }

    if (_projectTab)
    {
      Destroy(_projectTab.gameObject);
    }

    // The upgrade tab is shifted back only if it still sits where this class placed it.
    if (_upgrade && _upgrade.anchoredPosition == _placedUpgrade)
    {
      _upgrade.anchoredPosition -= _upgradeOffset;
    }

    _upgrade = null;
    _upgradeOffset = Vector2.zero;
    InventoryGui gui = _gui;
    _strip = null;
    _projectTab = null;
    _input = null;
    _gui = null;
    _owner = null;
    _selectedPlan = _preview = null;
    Search = "";
    _panel = Panel.Closed;
    _screen = default;
    _reserved = false;
    // The native list is refreshed only when the old gui is still alive and visible, so it drops
    // the cleared search text.
    if (gui && Player.m_localPlayer && InventoryGui.IsVisible())
    {
      CraftList.Refresh(gui, false);
    }
  }

  static RectTransform RectChild(Transform parent, string name)
  {
    // SetParent with worldPositionStays false keeps the new child's default local transform inside
    // the parent.
    RectTransform r = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
    r.SetParent(parent, false);
    return r;
  }

  /// <summary>
  /// Spans anchor fractions left to right horizontally, with 1 px vertical insets and pixel offsets
  /// at both ends. Area(filter, 1, 1, −83, −28) gives a 55 px zone ending 28 px from the right
  /// edge.
  /// </summary>
  static void Area(RectTransform rect, float left, float right, float dx = 0, float end = 0)
  {
    rect.anchorMin = new(left, 0);
    rect.anchorMax = new(right, 1);
    rect.offsetMin = new(dx, 1);
    rect.offsetMax = new(end, -1);
  }

  /// <summary>
  /// The object is inactive while being configured and turned on at the end. Text auto-sizes from
  /// size down to 11 and does not wrap.
  /// </summary>
  TMP_Text Label(RectTransform parent, string name, float size)
  {
    RectTransform r = RectChild(parent, name);
    r.gameObject.SetActive(false);
    Area(r, 0, 1, 3, -3);
    TextMeshProUGUI text = r.gameObject.AddComponent<TextMeshProUGUI>();
    text.font = _gui.m_recipeName.font;
    text.fontSize = size;
    text.enableAutoSizing = true;
    text.fontSizeMax = size;
    text.fontSizeMin = 11;
    text.alignment = TextAlignmentOptions.Center;
    text.raycastTarget = false;
    text.textWrappingMode = TextWrappingModes.NoWrap;
    r.gameObject.SetActive(true);
    return text;
  }

  /// <summary>
  /// Copies only the basis image's sprite and type plus its color block; UseNativeButtonStyle adds
  /// the rest of the native look.
  /// </summary>
  Button MakeButton(RectTransform r, Button basis, Action action, out TMP_Text text)
  {
    Image image = r.gameObject.AddComponent<Image>();
    image.sprite = basis.image.sprite;
    image.type = basis.image.type;
    Button button = r.gameObject.AddComponent<Button>();
    button.targetGraphic = image;
    button.colors = basis.colors;
    button.onClick.AddListener(() => action());
    text = Label(r, "Caption", 18);
    return button;
  }

  /// <summary>
  /// Copies the transition, sprite states, tint and caption font. CraftButtonCaption gets normal
  /// and disabled colors from the native ButtonTextColor, or the label color for both when there is
  /// none. The sound prefabs are copied so clicks sound native.
  /// </summary>
  static void UseNativeButtonStyle(Button button, TMP_Text caption, Button basis)
  {
    button.transition = basis.transition;
    button.spriteState = basis.spriteState;
    button.image.color = basis.image.color;
    TMP_Text nativeLabel = basis.GetComponentInChildren<TMP_Text>(true);
    caption.font = nativeLabel.font;
    caption.fontSharedMaterial = nativeLabel.fontSharedMaterial;
    caption.fontStyle = nativeLabel.fontStyle;
    ButtonTextColor nativeColor = basis.GetComponent<ButtonTextColor>();
    button.gameObject.AddComponent<CraftButtonCaption>().Bind(button, caption,
      nativeColor
        ? NormalInk(nativeColor)
        : nativeLabel.color, nativeColor ? nativeColor.m_disabledColor : nativeLabel.color);
    ButtonSfx sfx = basis.GetComponent<ButtonSfx>();
    if (!sfx)
    {
      return;
    }

    ButtonSfx copy = button.gameObject.AddComponent<ButtonSfx>();
    copy.m_sfxPrefab = sfx.m_sfxPrefab;
    copy.m_sfxPrefabVibrationOnly = sfx.m_sfxPrefabVibrationOnly;
    copy.m_enterSfxPrefab = sfx.m_enterSfxPrefab;
    copy.m_enterSfxPrefabVibrationOnly = sfx.m_enterSfxPrefabVibrationOnly;
    copy.m_selectSfxPrefab = sfx.m_selectSfxPrefab;
    copy.m_selectSfxPrefabVibrationOnly = sfx.m_selectSfxPrefabVibrationOnly;
  }

  /// <summary>
  /// The tooltip stays disabled when no tooltip prefab was found during Attach.
  /// </summary>
  UITooltip Tooltip(GameObject target)
  {
    UITooltip tip = target.AddComponent<UITooltip>();
    tip.m_tooltipPrefab = _tipPrefab;
    tip.enabled = _tipPrefab;
    return tip;
  }

  void Attach(InventoryGui gui)
  {
    // Everything hangs off the child named "RecipeList"; without it nothing is built and Update
    // tries again next frame.
    if (gui.m_crafting.Find("RecipeList") is not RectTransform list)
    {
      return;
    }

    // The tooltip prefab comes from the craft button, or else from the first tooltip found
    // anywhere under the crafting panel.
    _tipPrefab = gui.m_craftButton.GetComponent<UITooltip>()?.m_tooltipPrefab;
    if (!_tipPrefab)
    {
      foreach (UITooltip tip in gui.m_crafting.GetComponentsInChildren<UITooltip>(true))
      {
        if (tip.m_tooltipPrefab)
        {
          _tipPrefab = tip.m_tooltipPrefab;
          break;
        }
      }
    }

    // _gui must be set before any Label call, because Label reads fonts from it.
    _gui = gui;
    _list = list;
    _anchor = new HudPart("craft", "Crafting", "Fabrication",
      gui.m_crafting, null);
    _strip = RectChild(list, "PML Recipe search");
    _strip.anchorMin = new(0, 1);
    _strip.anchorMax = Vector2.one;
    _strip.pivot = new(.5f, 0);
    const int StripHeight = 32;
    _strip.sizeDelta = new(0, StripHeight);
    _strip.anchoredPosition = Vector2.zero;
    Reserve(true);

    RectTransform searchArea = RectChild(_strip, "Search");
    // The search box leaves 85 px on the right for the filter (55 px) and favorite (27 px)
    // buttons.
    Area(searchArea, 0, 1, 0, -85);
    Image background = searchArea.gameObject.AddComponent<Image>();
    background.sprite = gui.m_craftButton.image.sprite;
    background.type = Image.Type.Sliced;
    background.color = new(.49f, .49f, .49f, 1);
    // Inset the text only; the bordered area remains the click target.
    RectTransform textArea = RectChild(searchArea, "Text Area");
    Area(textArea, 0, 1, 3, -3);
    textArea.gameObject.AddComponent<RectMask2D>();

    _input = searchArea.gameObject.AddComponent<TMP_InputField>();
    _input.targetGraphic = background;
    _input.textViewport = textArea;
    TMP_Text text = Label(textArea, "Text", 16);
    text.alignment = TextAlignmentOptions.MidlineLeft;
    text.richText = false;
    _hint = Label(textArea, "Placeholder", 15);
    _hint.alignment = TextAlignmentOptions.MidlineLeft;
    _hint.color = new(.84f, .82f, .75f);
    _input.textComponent = text;
    _input.placeholder = _hint;
    _input.characterLimit = 96;
    _input.lineType = TMP_InputField.LineType.SingleLine;
    // Every keystroke updates Search and refreshes the native list.
    _input.onValueChanged.AddListener(term =>
    {
      Search = term;
      RefreshSelection();
    });

    RectTransform filter = RectChild(_strip, "Filters");
    Area(filter, 1, 1, -83, -28);
    _filterButton = MakeButton(filter, gui.m_craftButton,
      () => Open(_panel == Panel.Filters ? Panel.Closed : Panel.Filters), out _filtersLabel);
    UseNativeButtonStyle(_filterButton, _filtersLabel, gui.m_craftButton);

    RectTransform fav = RectChild(_strip, "Favorite");
    Area(fav, 1, 1, -27, 0);
    _favorite = MakeButton(fav, gui.m_craftButton, () =>
    {
      Recipe r = CraftList.Selected(gui);
      if (r)
      {
        CraftProjects.Toggle(Player.m_localPlayer, r);
      }

      Invalidate();
    }, out _heart);
    _favoriteTip = Tooltip(fav.gameObject);

    // Insert after the crafting tab while leaving upgrades at their right.
    RectTransform crafting = (RectTransform)gui.m_tabCraft.transform;
    _upgrade = (RectTransform)gui.m_tabUpgrade.transform;
    // The upgrade tab's native position is captured before Update adds any offset, so Clear can
    // put it back.
    _placedUpgrade = _upgrade.anchoredPosition;
    _projectTab = RectChild(crafting.parent, "PML Projects tab");
    _projectTab.sizeDelta = crafting.sizeDelta;
    // Inserted as the next sibling after the crafting tab, so a layout group places it immediately
    // to that tab's right.
    _projectTab.SetSiblingIndex(crafting.GetSiblingIndex() + 1);
    _bookTab = MakeButton(_projectTab, gui.m_tabCraft, () => Open(Panel.Projects),
      out _projectsLabel);
    UseNativeButtonStyle(_bookTab, _projectsLabel, gui.m_tabCraft);
    // The page and filter menu are built last because they need _list, _anchor and the controls
    // made above.
    BuildPage();
    BuildFilterMenu();
  }

  /// <summary>
  /// Refreshes the native list after a search or filter change. When the crafting tab then has no
  /// selection, it selects the first visible recipe so the details panel is not left empty.
  /// </summary>
  void RefreshSelection()
  {
    if (!_gui || !Player.m_localPlayer)
    {
      return;
    }

    CraftList.Refresh(_gui, false);
    if (_gui.InCraftTab() && !CraftList.Selected(_gui) &&
        CraftList.Visible(_gui).FirstOrDefault() is { } recipe)
    {
      CraftList.Select(_gui, recipe);
    }

    Invalidate();
  }
  void OnGUI()
  {
    if (!CraftProjects.Active || !Visible(_gui))
    {
      return;
    }

    // Filter caption colors are matched to the IMGUI skin only on Repaint events and while the
    // strip is shown.
    if (Event.current.type == EventType.Repaint && _filterCaptions != null &&
      _strip.gameObject.activeInHierarchy)
    {
      MatchFilterText(GUI.skin);
    }

    if (!Popup)
    {
      return;
    }

    if (_panel == Panel.Filters)
    {
      DrawFilterSettings();
      return;
    }

    WindowControls control = WindowControls.Projects;
    // The scale is capped so a 345×280 unit window still fits the screen. On 1280×720 the caps are
    // 3.71 and 2.57, so a window scale of 3 becomes 2.57.
    float factor = Mathf.Min(new[]
      { control.Scale, Screen.width / 345f, Screen.height / 280f });
    Matrix4x4 matrix = GUI.matrix;
    GUISkin skin = GUI.skin;
    Color color = GUI.backgroundColor;
    int depth = GUI.depth;
    try
    {
      GUI.depth = -125;
      GUI.matrix = Matrix4x4.Scale(new(factor, factor, 1));
      GUI.skin = WindowAppearance.Skin(skin, false);
      GUI.backgroundColor = control.Background(color);
      float x = Screen.width / factor, y = Screen.height / factor;
      _window.size = new(
        Mathf.Min(x - 6, 370),
        Mathf.Min(y - 6, 400));
      ConfigEntry<float> savedX = CraftProjects.ProjectsX, savedY = CraftProjects.ProjectsY;
      // Unless the player is dragging, the popup is placed each frame. A negative saved coordinate
      // means unset: the popup goes 5 units left of the crafting panel if it fits, else centered
      // on it, and 44 units below its top. Otherwise the saved normalized position is used.
      if (!_dragging)
      {
        Rect screen = _anchor.ScreenRect();
        float beside = screen.xMin / factor - _window.width - 5;
        _window.x = savedX.Value < 0
          ? Mathf.Clamp(beside >= 0 ? beside : screen.center.x / factor - _window.width / 2,
            0, x - _window.width)
          : NavigationMath.Anchored(savedX.Value, x, _window.width);
        _window.y = savedY.Value < 0
          ? Mathf.Clamp(screen.yMin / factor + 44, 0, y - _window.height)
          : NavigationMath.Anchored(savedY.Value, y, _window.height);
      }

      Vector2 before = _window.position;
      // GUI.Window returns the moved rectangle. It is clamped back on screen, and _screen is
      // converted to pixels for CapturesPointer.
      _window = GUI.Window(GetInstanceID(), _window, _ => DrawPanel(control), "",
        control.Frame(GUI.skin.window));
      _window.x = Mathf.Clamp(_window.x, 0, x - _window.width);
      _window.y = Mathf.Clamp(_window.y, 0, y - _window.height);
      _screen = new(_window.position * factor, _window.size * factor);
      if (before != _window.position)
      {
        _dragging = true;
      }

      // A drag is saved once the mouse button is released, as normalized coordinates so it
      // survives resolution changes.
      if (_dragging && !Input.GetMouseButton(0))
      {
        savedX.Value = NavigationMath.Normalized(_window.x, x, _window.width);
        savedY.Value = NavigationMath.Normalized(_window.y, y, _window.height);
        _dragging = false;
      }
    }
    finally
    {
      GUI.matrix = matrix;
      GUI.skin = skin;
      GUI.backgroundColor = color;
      GUI.depth = depth;
    }
  }

  void DrawPanel(WindowControls control)
  {
    // The header receives DismissPopup as its close action; when it reports true, the rest of the
    // panel is skipped.
    if (control.Header(_window.width, CraftProjects.Title, DismissPopup, true))
    {
      return;
    }

    // Custom sources need a viewport; cramped sizes should not clip its controls.
    _scroll = GUILayout.BeginScrollView(_scroll);
    if (control.Open)
    {
      control.DrawOptions();
      CraftProjects.DrawSource();
    }

    GUILayout.EndScrollView();
    WindowControls.Drag(_window.width);
  }

  /// <summary>
  /// One button per RecipeOrder and per RecipeGroup value, kept with their captions for layout and
  /// relabeling.
  /// </summary>
  readonly List<(RecipeOrder mode, Button button, TMP_Text text)> _orders = [];
  readonly List<(RecipeGroup type, Button button, TMP_Text text)> _types = [];
  void BuildFilterMenu()
  {
    _filterMenu = RectChild(_gui.m_crafting, "PML Recipe Filters");
    _filterMenu.gameObject.SetActive(false);
    // A clear Image on the menu root catches clicks so they do not reach the recipe list below.
    _filterMenu.gameObject.AddComponent<Image>().color = Color.clear;
    Canvas canvas = _gui.m_crafting.GetComponentInParent<Canvas>().rootCanvas;
    // RectTransformUtility expects a null camera for overlay canvases and the canvas camera
    // otherwise; PressedOutsideFilters uses the value chosen here.
    _filterCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
      ? null
      : canvas.worldCamera;
    RectTransform frame = RectChild(_filterMenu, "Frame");
    Inset(frame, 0, 0, 0, 0);
    _filterWood = frame.gameObject.AddComponent<Image>();
    _filterWood.raycastTarget = false;
    _filterWoodAlpha = frame.gameObject.AddComponent<CanvasGroup>();
    RectTransform softFrame = RectChild(_filterMenu, "Soft frame");
    Inset(softFrame, 0, 0, 0, 0);
    _filterFeather = softFrame.gameObject.AddComponent<FeatheredMapImage>();
    _filterFeather.raycastTarget = false;
    softFrame.gameObject.SetActive(false);

    _filterHeader = RectChild(_filterMenu, "Title bar");
    _filterHeader.gameObject.AddComponent<Image>().color = Color.clear;
    _filterHeader.gameObject.AddComponent<NativePanelTitleDrag>().Panel = _anchor;
    _filterTitle = BookText(_filterHeader, "Title", 21, TextAlignmentOptions.MidlineLeft);
    _filterGear = SettingsButton(_filterMenu, ToggleFilterSettings);
    BookButton(_filterMenu, "Close", () => Open(Panel.Closed), out _filterClose);

    // The content is clipped; resizing changes only its bounded reach.
    _filterViewport = RectChild(_filterMenu, "Viewport");
    // The viewport sits below a 38 px title bar. _filterBody measures its screen rect for the
    // IMGUI settings drawn inside it.
    Inset(_filterViewport, 10, 9, 10, 38);
    _filterViewport.gameObject.AddComponent<Image>().color = Color.clear;
    _filterViewport.gameObject.AddComponent<RectMask2D>();
    _filterBody = new("", "", "", _filterViewport, null);
    _filterScroll = _filterViewport.gameObject.AddComponent<ScrollRect>();
    _filterScroll.viewport = _filterViewport;
    _filterScroll.horizontal = false;
    _filterScroll.movementType = ScrollRect.MovementType.Clamped;
    _filterScroll.scrollSensitivity = 30;
    _filterRows = RectChild(_filterViewport, "Choices");
    _filterRows.anchorMin = new Vector2(0, 1);
    _filterRows.anchorMax = Vector2.one;
    _filterRows.pivot = new Vector2(.5f, 1);
    _filterScroll.content = _filterRows;
    _orderTitle = BookText(_filterRows, "Order title", 16, TextAlignmentOptions.MidlineLeft);
    foreach (RecipeOrder mode in Enum.GetValues(typeof(RecipeOrder)))
    {
      Button modeButton = BookButton(_filterRows, mode.ToString(), () =>
      {
        // Choosing the mode already active does nothing; otherwise the setting is stored and the
        // recipe list refreshed.
        if (CraftProjects.Order.Value == mode)
        {
          return;
        }

        CraftProjects.Order.Value = mode;
        RefreshSelection();
      }, out TMP_Text text);
      _orders.Add((mode, modeButton, text));
    }

    foreach (RecipeGroup type in Enum.GetValues(typeof(RecipeGroup)))
    {
      Button button = BookButton(_filterRows, type.ToString(), () =>
      {
        if (CraftProjects.Group.Value == type)
        {
          return;
        }

        CraftProjects.Group.Value = type;
        RefreshSelection();
      }, out TMP_Text text);
      _types.Add((type, button, text));
    }

    // Captions of every menu button plus the filter button itself, recolored together by
    // MatchFilterText.
    _filterCaptions = _filterMenu.GetComponentsInChildren<CraftButtonCaption>(true)
      .Append(_filterButton.GetComponent<CraftButtonCaption>())
      .ToArray();
  }

  void DisposeFilterMenu()
  {
    if (_filterMenu)
    {
      Destroy(_filterMenu.gameObject);
    }

    _filterMenu = null;
    _filterBody = null;
    _filterCaptions = null;
    _filterTextColor = null;
    _orders.Clear();
    _types.Clear();
  }

  /// <summary>
  /// True for the filter button's caption and any text inside the filter menu.
  /// </summary>
  internal static bool OwnsFilterText(TMP_Text text) => _instance &&
    (text == _instance._filtersLabel ||
      (_instance._filterMenu && text.transform.IsChildOf(_instance._filterMenu)));

  Color? _filterTextColor;

  /// <summary>
  /// The last applied color is cached, so captions are recolored only when the skin's button text
  /// color changes.
  /// </summary>
  void MatchFilterText(GUISkin skin)
  {
    Color color = WindowAppearance.Skin(skin, false).button.normal.textColor;
    if (_filterTextColor == color)
    {
      return;
    }

    _filterTextColor = color;
    _filterTitle.color = _orderTitle.color = color;
    foreach (CraftButtonCaption caption in _filterCaptions)
    {
      caption.SetMenuText(color);
    }
  }

  /// <summary>
  /// The filter button is excluded so that its own click, which toggles the menu, is not preceded
  /// by a close from this test.
  /// </summary>
  bool PressedOutsideFilters() => Input.GetMouseButtonDown(0) &&
    !RectTransformUtility.RectangleContainsScreenPoint(_filterMenu, Input.mousePosition,
      _filterCamera) &&
    !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_filterButton.transform,
      Input.mousePosition, _filterCamera);

  void ToggleFilterSettings()
  {
    WindowControls.Filters.Open = !WindowControls.Filters.Open;
    _screen = default;
    _scroll = Vector2.zero;
    UpdateFilterMenu(opened: true);
  }

  float _filterWidth;
  Camera _filterCamera;
  UiLanguage _filterLanguage;
  RecipeGroup _shownType;
  RecipeOrder _shownOrder;
  /// <summary>
  /// Hangs the menu 2 px below the filter button's bottom edge. Width is capped at 324 and height
  /// at 341 units, both limited by the panel divided by scale. left is clamped to 4 px margins: a
  /// 500 px panel at scale 1.5 gives 324 units (486 px), left within 4–10.
  /// </summary>
  void UpdateFilterMenu(bool opened = false)
  {
    WindowControls control = WindowControls.Filters;
    RectTransform crafting = _gui.m_crafting;
    RectTransform filter = (RectTransform)_filterButton.transform;
    Vector2 menuPoint = crafting.InverseTransformPoint(filter.TransformPoint(filter.rect.min));
    float factor = control.Scale;
    float top = crafting.rect.yMax - menuPoint.y + 2;
    float width = Mathf.Min(324, (crafting.rect.width - 8) / factor);
    float height = Mathf.Min(341, Mathf.Max(1, crafting.rect.height - top - 4) / factor);
    float left = Mathf.Clamp(menuPoint.x - crafting.rect.xMin, 4,
      crafting.rect.width - width * factor - 4);
    Box(_filterMenu, left, top, width, height);
    _filterMenu.localScale = new(factor, factor, 1);
    // Rows are laid out again when the menu opens or its width changes.
    if (opened || !Mathf.Approximately(width, _filterWidth))
    {
      LayoutFilterRows(width);
    }

    float edge = control.Feather.Value;
    // The frame copies the crafting panel's wood, including its renderer color, or the craft
    // button image when no wood was found; overrideSprite returns the normal sprite when nothing
    // overrides it.
    Image wood = _wood ? _wood : _gui.m_craftButton.image;
    if (_filterWood.sprite != wood.overrideSprite)
    {
      _filterWood.sprite = wood.overrideSprite;
    }

    _filterWood.type = wood.type;
    _filterWood.material = wood.material;
    _filterWood.color = wood.color;
    _filterWood.canvasRenderer.SetColor(wood.canvasRenderer.GetColor());
    _filterWoodAlpha.alpha = edge > 0 ? 0 : control.Opacity;
    ShowSoftFrame(_filterFeather, _filterWood, control.Opacity, edge);
    // Labels are rebuilt only when the menu opens or the language, order or group differs from
    // what RefreshFilterLabels last showed.
    if (opened || _filterLanguage != L10n.Current || _shownOrder != CraftProjects.Order.Value ||
        _shownType != CraftProjects.Group.Value)
    {
      RefreshFilterLabels();
    }

    // With settings open the choice rows are hidden and scrolling is disabled, so the IMGUI
    // options own the viewport; _screen then lets CapturesPointer claim it.
    bool options = !control.Open;
    if (_filterRows.gameObject.activeSelf != options)
    {
      _filterRows.gameObject.SetActive(options);
    }

    _filterScroll.enabled = options;

    if (control.Open)
    {
      _screen = _filterBody.ScreenRect();
    }
  }

  /// <summary>
  /// Order buttons share one row and each is (width − 28) / count wide. With width 324 and three
  /// modes that is 98.67, placed at 0, 102.67 and 205.33. Group buttons fill two columns of (width
  /// − 24) / 2, 29 px apart from y 60.
  /// </summary>
  void LayoutFilterRows(float width)
  {
    _filterWidth = width;
    const float pad = 10;
    Box(_filterHeader, pad, 6, width - 58 - 60, 30);
    Box((RectTransform)_filterGear.transform, width - 107, 6, 30, 28);
    Box((RectTransform)_filterClose.transform.parent, width - 73, 6, 63, 28);

    const float pairGap = 4;
    float pairWidth = (width - pad * 2 - pairGap) / 2;
    Box(_orderTitle.rectTransform, 1, 0, width - pad * 2 - 2, 21);
    float orderWidth = (width - pad * 2 - 8) / _orders.Count;
    for (int i = 0; i < _orders.Count; i++)
    {
      Box((RectTransform)_orders[i].button.transform, i * (orderWidth + pairGap), 23,
        orderWidth, 27);
    }

    for (int i = 0; i < _types.Count; i++)
    {
      Box((RectTransform)_types[i].button.transform, i % 2 * (pairWidth + pairGap),
        60 + i / 2 * 29, pairWidth, 26);
    }

    // Rounds the group count up to whole rows, so five groups take three rows and 147 px of
    // content.
    int rows = (_types.Count + 1) / 2;
    _filterRows.sizeDelta = new(0, 60 + rows * 29);
  }

  /// <summary>
  /// Records the language, order and group being shown so UpdateFilterMenu can spot changes, and
  /// marks the active choices with a check.
  /// </summary>
  void RefreshFilterLabels()
  {
    _filterLanguage = L10n.Current;
    _shownOrder = CraftProjects.Order.Value;
    _shownType = CraftProjects.Group.Value;
    _filterTitle.text = CraftProjects.FilterTitle;
    _filterClose.text = L10n.Pick("Close", "Fermer");
    _filterGear.m_text = L10n.Pick("Window settings", "Réglages de cette fenêtre");
    _orderTitle.text = L10n.Pick("Recipe order", "Ordre des recettes");
    foreach (var (mode, _, text) in _orders)
    {
      text.text = (mode == _shownOrder ? "✓ " : "") + CraftProjects.OrderLabel(mode);
    }

    foreach (var (type, _, text) in _types)
    {
      text.text = (type == _shownType ? "✓ " : "") + CraftProjects.Label(type);
    }
  }

  void DrawFilterSettings()
  {
    Rect rect = _filterBody.ScreenRect();
    if (rect.width <= 0 || rect.height <= 0 || _filterViewport.rect.width <= 0)
    {
      return;
    }

    // The IMGUI scale is the viewport's screen width over its local width, so the options match
    // the scaled uGUI menu. The area is given in unscaled units.
    float factor = rect.width / _filterViewport.rect.width;
    Matrix4x4 matrix = GUI.matrix;
    GUISkin skin = GUI.skin;
    int depth = GUI.depth;
    try
    {
      GUI.depth = -125;
      GUI.matrix = Matrix4x4.Scale(new(factor, factor, 1));
      GUI.skin = WindowAppearance.Skin(skin, false);
      GUILayout.BeginArea(new Rect(rect.position / factor, rect.size / factor));
      _scroll = GUILayout.BeginScrollView(_scroll);
      WindowControls.Filters.DrawOptions();
      CraftProjects.DrawSource();
      GUILayout.EndScrollView();
      GUILayout.EndArea();
    }
    finally
    {
      GUI.matrix = matrix;
      GUI.skin = skin;
      GUI.depth = depth;
    }
  }

  /// One craft-list row. These are only presentation helpers; CraftProjects
  /// remains the real clamp and CraftPlan the real material accountant.
  sealed class BookRow
  {
    /// <summary>
    /// Snapshot assigned by FillPage; the row's buttons read it when clicked.
    /// </summary>
    internal CraftProjects.Entry Entry;
    internal RectTransform Root;
    internal Image Icon;
    internal TMP_Text Name, Lots, Count, RemoveLabel, Ingredients;
    internal Button Less, More, Remove;
    internal UITooltip LessTip, MoreTip;
  }
  /// <summary>
  /// Wraps one native element's CanvasGroup, adding one only when missing.
  /// </summary>
  sealed class PageGroup
  {
    readonly CanvasGroup _group;
    readonly bool _added;
    float _alpha;
    bool _hits;
    bool _input;

    internal PageGroup(Transform target)
    {
      _group = target.GetComponent<CanvasGroup>();
      _added = !_group;
      if (_added)
      {
        _group = target.gameObject.AddComponent<CanvasGroup>();
      }
    }

    /// <summary>
    /// Records the current alpha, raycast blocking and interactability before any change. With hide
    /// set, it also zeroes all three.
    /// </summary>
    internal void Enter(bool hide)
    {
      _alpha = _group.alpha;
      _hits = _group.blocksRaycasts;
      _input = _group.interactable;
      if (!hide)
      {
        return;
      }

      _group.alpha = 0;
      _group.blocksRaycasts = false;
      _group.interactable = false;
    }

    /// <summary>
    /// The fade is relative to the alpha recorded in Enter, not cumulative. A recorded alpha of 1
    /// at opacity .6 gives .6 on every call, never .36.
    /// </summary>
    internal void Fade(float opacity)
    {
      float alpha = _alpha * opacity;
      if (!Mathf.Approximately(_group.alpha, alpha))
      {
        _group.alpha = alpha;
      }
    }

    /// <summary>
    /// Restores the state recorded by Enter, doing nothing if the group has been destroyed.
    /// </summary>
    internal void Leave()
    {
      if (!_group)
      {
        return;
      }

      _group.alpha = _alpha;
      _group.blocksRaycasts = _hits;
      _group.interactable = _input;
    }

    /// <summary>
    /// Removes the CanvasGroup only if this wrapper added it, leaving native ones in place.
    /// </summary>
    internal void Dispose()
    {
      if (_added && _group)
      {
        Destroy(_group);
      }
    }
  }
}
