/*
 * Replaces the HUD's food slots with custom slots. Create checks that the food icon and timer
 * arrays match and that each pair lives under a "food" + index row, and returns null otherwise.
 * The constructor builds a root with one Slot per row and hides the native rows and two extra food
 * icons, keeping HudPart records for them. Display runs with the player each time: it toggles the
 * root, lays out the slots again when the vertical setting changes, and hands each slot its food.
 * Remove restores the hidden natives and destroys the root.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers
{
    internal sealed class MealHud
    {
        internal const string RootName = "PML Meals";
        private readonly Hud _hud;
        private readonly RectTransform _root;
        private readonly Slot[] _slots;
        /// <summary>
        /// Records of every native object hidden by Hide, restored in Remove.
        /// </summary>
        private readonly System.Collections.Generic.List<HudPart> _native = new System.Collections.Generic.List<HudPart>();
        /// <summary>
        /// Null until the first Display, so that call always applies a layout because null matches
        /// neither orientation.
        /// </summary>
        private bool? _vertical;

        internal sealed class Slot
        {
            private readonly MealFrameGraphic _frame;
            private readonly Image _icon;
            private readonly TMP_Text _timer;
            internal GameObject Object => _frame.gameObject;

            internal void SetIconSize(Vector2 size)
            {
                if (_icon.rectTransform.sizeDelta != size) _icon.rectTransform.sizeDelta = size;
            }

            internal void SetIconColor(Color color)
            {
                if (_icon.color != color) _icon.color = color;
            }

            internal void Place(int index, int count, bool vertical)
            {
                // Centres the slots on the root: three slots get offsets -1, 0 and 1, spaced 58
                // across or 68 down from the top, so vertical index 0 of 3 sits at y 75.
                float slot = index - (count - 1) * 0.5f;
                _frame.rectTransform.anchoredPosition = vertical ? new Vector2(0f, 7f - slot * 68f) :
                    new Vector2(slot * 58f, 7f);
            }

            internal Slot(RectTransform row, float x, TMP_Text font)
            {
                RectTransform root = Rect("Slot", row, new Vector2(54, 50), new Vector2(x, 7));
                _frame = root.gameObject.AddComponent<MealFrameGraphic>();
                _frame.raycastTarget = false;
                _icon = Rect("Item", root, new Vector2(30, 30), new Vector2(0, 1)).gameObject.AddComponent<Image>();
                _icon.preserveAspect = true;
                _icon.raycastTarget = false;
                // The timer begins disabled so its text and outline cannot be
                // composed at the collective parent alpha before it is revealed.
                RectTransform time = Rect("Time", root, new Vector2(56, 19), new Vector2(0, -29));
                time.gameObject.SetActive(false);
                _timer = time.gameObject.AddComponent<TextMeshProUGUI>();
                // Font and material come from the matching native timer so the text matches the
                // game's style.
                _timer.font = font.font;
                _timer.fontSharedMaterial = font.fontSharedMaterial;
                _timer.fontSize = 14;
                _timer.alignment = TextAlignmentOptions.Center;
                _timer.textWrappingMode = TextWrappingModes.NoWrap;
                _timer.raycastTarget = false;
                _timer.outlineColor = new Color32(20, 19, 17, 255);
                _timer.outlineWidth = 0.2f;
                time.gameObject.SetActive(true);
            }

            internal void Display(Player.Food food, TMP_Text nativeTime, GaugeModel model)
            {
                // A null food or item leaves the slot empty: no sprite, empty text, a remaining
                // fraction of 0 and not ready.
                ItemDrop.ItemData item = food?.m_item;
                bool valid = item?.m_shared != null;
                float max = valid ? item.m_shared.m_foodBurnTime : 0f;
                // Fraction of burn time left, e.g. 600 of 1200 gives 0.5; a burn time of zero
                // gives 0 instead of dividing.
                float remaining = max > 0 ? Mathf.Clamp01(food.m_time / max) : 0f;
                // The timer text is copied from the native timer rather than formatted here.
                Paint(valid ? item.GetIcon() : null, valid ? nativeTime.text : "",
                    model, remaining, valid && food.CanEatAgain(), false);
            }

            internal void Paint(Sprite sprite, string text, GaugeModel model, float remaining,
                bool ready, bool cooldown = false)
            {
                // The motif comes from the Health bar setting, and a non-null sprite marks the
                // frame as occupied.
                _frame.Configure(model, HudStyleSettings.Bars[GaugeReserve.Health].Value, HudStyleSettings.Mount.Value,
                    remaining, sprite != null, ready, cooldown);
                if (_icon.sprite != sprite) _icon.sprite = sprite;
                if (_icon.enabled != (sprite != null)) _icon.enabled = sprite != null;
                if (_timer.text != text) _timer.text = text;
            }
        }

        private MealHud(Hud hud, RectTransform[] nativeSlots)
        {
            _hud = hud;
            // Root is count × 58 by 68, anchored to the bottom-left of the HUD root with a
            // bottom-centre pivot at (284, 5).
            _root = Rect(RootName, hud.m_rootObject.transform, new Vector2(nativeSlots.Length * 58, 68), Vector2.zero);
            _root.anchorMin = _root.anchorMax = Vector2.zero;
            _root.pivot = new Vector2(0.5f, 0f);
            _root.anchoredPosition = new Vector2(284f, 5f);
            _slots = new Slot[nativeSlots.Length];
            for (int i = 0; i < _slots.Length; i++)
            {
                // Initial x offsets use the same centring as Place, which takes over on the first
                // Display.
                _slots[i] = new Slot(_root, (i - (_slots.Length - 1) * 0.5f) * 58f, hud.m_foodTime[i]);
                Hide(nativeSlots[i]);
            }
            // These two extra icons are found by name; Hide ignores them when Find returns null.
            Hide(hud.m_healthPanel.transform.Find("foodicon") as RectTransform);
            Hide(hud.m_healthPanel.transform.Find("foodicon (1)") as RectTransform);
        }

        internal static MealHud Create(Hud hud)
        {
            int count = hud.m_foodIcons?.Length ?? 0;
            // Any mismatch between the icon and timer arrays returns null, so callers must cope
            // with having no meal HUD.
            if (count == 0 || hud.m_foodTime?.Length != count || !hud.m_healthPanel) return null;
            RectTransform[] rows = new RectTransform[count];
            for (int i = 0; i < count; i++)
            {
                RectTransform row = hud.m_healthPanel.transform.Find("food" + i) as RectTransform;
                // Each row must contain both its icon and its timer, so hiding the row hides both.
                if (!row || !hud.m_foodIcons[i] || !hud.m_foodTime[i] ||
                    !hud.m_foodIcons[i].transform.IsChildOf(row) || !hud.m_foodTime[i].transform.IsChildOf(row)) return null;
                rows[i] = row;
            }
            return new MealHud(hud, rows);
        }

        private void Hide(RectTransform target)
        {
            if (!target) return;
            // Applies the hiding appearance through a HudPart and keeps the record so Remove can
            // undo it.
            HudPart recovery = new HudPart("", "", "", target, null);
            recovery.ApplyAppearance(new Vector2(1f, 0f), 1f);
            _native.Add(recovery);
        }

        internal void Display(Player player)
        {
            // Hidden with the health panel, when the user hides the HUD, on death or during the
            // intro; the remaining work runs only while shown.
            bool shown = _hud.m_healthPanel.gameObject.activeInHierarchy && !Hud.IsUserHidden() && !player.IsDead() && !player.InIntro();
            if (_root.gameObject.activeSelf != shown) _root.gameObject.SetActive(shown);
            if (!shown) return;
            var foods = player.GetFoods();
            GaugeModel model = HudStyleSettings.ModelFor(GaugeReserve.Health);
            bool vertical = HudThemeSet.Current.VerticalMeals.Value;
            if (_vertical != vertical)
            {
                _vertical = vertical;
                _root.sizeDelta = Size(_slots.Length, vertical);
                _root.anchoredPosition = vertical ? new Vector2(63f, 80f) : new Vector2(284f, 5f);
                for (int i = 0; i < _slots.Length; i++) _slots[i].Place(i, _slots.Length, vertical);
            }
            // Slots past the player's food count receive null and show empty.
            for (int i = 0; i < _slots.Length; i++)
                _slots[i].Display(i < foods.Count ? foods[i] : null, _hud.m_foodTime[i], model);
        }

        internal void Remove()
        {
            // Natives are restored first so the HUD keeps food slots after the root goes away.
            foreach (HudPart part in _native) part.Restore();
            if (_root)
            {
                // Destroy takes effect at the end of the frame, so the root is renamed away from
                // RootName and deactivated right now.
                _root.name = "Retired meals";
                _root.gameObject.SetActive(false);
                Object.Destroy(_root.gameObject);
            }
        }

        internal static Vector2 Size(int count, bool vertical)
        {
            // Three slots give 174 by 68 across or 58 by 204 down.
            return vertical ? new Vector2(58, count * 68) : new Vector2(count * 58, 68);
        }

        internal static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
        {
            // New centre-anchored child; SetParent with false keeps the given size and position
            // local to the parent.
            RectTransform result = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            result.SetParent(parent, false);
            result.anchorMin = result.anchorMax = new Vector2(0.5f, 0.5f);
            result.sizeDelta = size;
            result.anchoredPosition = position;
            return result;
        }
    }
}
