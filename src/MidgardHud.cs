/*
 * Draws a separate set of life, stamina and eitr gauges on the game HUD root and hides the native
 * heart icon while they are shown. The constructor builds every widget's object tree once. Each
 * Display call reads the player's reserves and hands them to the widgets, which update fill,
 * numbers, warnings and the life globe's adrenaline ring. Widgets rebuild their artwork only when
 * the mount setting changes. Remove gives the heart icon back and destroys the whole tree.
 * Resources are numbered 0 life, 1 stamina and 2 eitr; 3 is used for the adrenaline ring's
 * warning.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers
{
	internal sealed class MidgardHud
	{
		private readonly RectTransform _root;
		private readonly Widget _life, _stamina, _eitr;
		/// <summary>
		/// Kept only if it was enabled, so Remove re-enables just what was hidden here.
		/// </summary>
		private readonly Image? _nativeHeart;

		internal MidgardHud(Hud hud)
		{
			_root = Stretch("PML Midgard", hud.m_rootObject.transform);
			// Life is anchored bottom left, stamina bottom centre and eitr bottom right.
			_life = new(_root, "Life", 0, new(0f, 0f), new(233f, 160f),
				hud.m_healthText);
			_stamina = new(_root, "Stamina", 1, new(.5f, 0f), new(0f, 104f), hud.m_staminaText);
			_eitr = new(_root, "Eitr", 2, new(1f, 0f), new(-146f, 160f),
				hud.m_eitrText);
			Image? heart = hud.m_healthPanel.transform.Find("healthicon")?.GetComponent<Image>();
			if (heart && heart!.enabled)
			{
				_nativeHeart = heart;
				heart.enabled = false;
			}
		}

		internal void Display(Player player)
		{
			if (!player || !_root)
				return;
			// The whole set hides while dead, during the intro or when the user hides the HUD.
			bool visible = !player.IsDead() && !Hud.IsUserHidden() && !player.InIntro();
			if (_root.gameObject.activeSelf != visible)
				_root.gameObject.SetActive(visible);
			if (!visible)
				return;
			GaugeReserve rage = GaugeReserve.Read(GaugeReserve.Adrenaline, player);
			_life.Display(GaugeReserve.Read(GaugeReserve.Health, player), rage);
			// Stamina and eitr have no ring, so their adrenaline argument is unused.
			_stamina.Display(GaugeReserve.Read(GaugeReserve.Stamina, player), default);
			GaugeReserve eitr = GaugeReserve.Read(GaugeReserve.Eitr, player);
			_eitr.Display(eitr, default, showEitr: EitrFlask.Visible(player, eitr));
		}

		internal void Remove()
		{
			if (_nativeHeart && !_nativeHeart!.enabled)
				_nativeHeart.enabled = true;
			if (!_root)
				return;
			// Renamed and deactivated first because Destroy only takes effect later in the frame;
			// this hides the tree at once.
			_root.name = "Retired Midgard";
			_root.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(_root.gameObject);
		}

		/// <summary>
		/// Creates a child that fills its parent exactly; callers override anchors where needed.
		/// </summary>
		private static RectTransform Stretch(string name, Transform parent)
		{
			RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
			rect.SetParent(parent, false);
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			rect.offsetMin = rect.offsetMax = Vector2.zero;
			return rect;
		}

		private sealed class Widget
		{
			private readonly int _resource;
			private readonly CanvasGroup _visual;
			private readonly CanvasGroup? _rageVisual;
			private readonly MidgardGraphic _fill;
			private readonly MidgardGraphic? _ring;
			private readonly MidgardGraphic? _glow;
			private readonly MidgardGraphic? _ringGlow;
			private readonly TMP_Text _number;
			private readonly TMP_Text? _rageNumber;
			private readonly RawImage? _figure;
			private readonly RawImage? _bezel;
			private GlobeMount? _mount;
			/// <summary>
			/// -1 makes the first Display write both texts.
			/// </summary>
			private int _lastValue = -1, _lastRage = -1;

			internal Widget(Transform parent, string name, int resource, Vector2 anchor, Vector2 position,
				TMP_Text font)
			{
				_resource = resource;
				RectTransform root = Stretch(name, parent);
				root.anchorMin = root.anchorMax = anchor;
				root.anchoredPosition = position;
				// Stamina is a flat bar; life and eitr are globe-sized.
				root.sizeDelta = resource == 1 ? new(247f, 40f) : new(276f, 172f);
				RectTransform visual = Stretch("Visual", root);
				_visual = visual.gameObject.AddComponent<CanvasGroup>();
				_visual.blocksRaycasts = false;
				_visual.interactable = false;
				// Globes are 162-pixel squares shifted 51 pixels inward: right for life, left for
				// eitr.
				if (resource != 1)
					PlaceGlobe(visual);
				_figure = Paint<RawImage>("Sculpture", visual);
				// Stays hidden until ApplyMount picks a carved mount.
				_figure.enabled = false;
				_fill = Paint<MidgardGraphic>("Reserve", visual);
				if (resource != 1)
				{
					_bezel = Paint<RawImage>("Bronze", visual);
					_bezel.texture = NavigationArt.Texture("midgard_bezel");
					if (resource == 2)
						_bezel.uvRect = new(1f, 0f, -1f, 1f);
				}
				// Moving the sculpture last draws it over fill and bezel; the warning and number
				// created afterwards still draw above it.
				_figure.transform.SetAsLastSibling();
				if (resource == 0)
				{
					RectTransform overlay = Stretch("Rage overlay", root);
					PlaceGlobe(overlay);
					_rageVisual = overlay.gameObject.AddComponent<CanvasGroup>();
					_rageVisual.blocksRaycasts = false;
					_rageVisual.interactable = false;
					_ring = Paint<MidgardGraphic>("Rage", overlay);
					// Resource 3 gives the ring its own warning, separate from the life warning.
					_ringGlow = Warn(overlay, 3);
					_rageNumber = Number("Rage value", overlay, font, 12f, -43f,
						new(1f, .8f, .48f));
				}
				_glow = Warn(visual, resource);
				_number = Number("Value", visual, font, resource == 1 ? 17 : 26, resource == 1 ? 17 : -4,
					Color.white);
			}

			private void PlaceGlobe(RectTransform rect)
			{
				rect.anchorMin = rect.anchorMax = new(.5f, .5f);
				rect.sizeDelta = new(162f, 162f);
				rect.anchoredPosition = new(_resource == 0 ? 51f : -51f, 0f);
			}

			private void ApplyMount(GlobeMount mount)
			{
				// _mount starts null, so the first call always applies.
				if (_mount == mount)
					return;
				_mount = mount;
				bool carved = mount != GlobeMount.Off, life = _resource == 0;
				bool aesir = mount >= GlobeMount.Freyja;
				InstrumentStyle style = HudThemeSet.All[HudThemeSet.Index(GaugeModel.Midgard, HudMotif.Original, mount)].Instruments;
				// The Dial name from its sixth character onward builds the Aesir texture names
				// below.
				string? aesirName = aesir ? style.Dial[5..] : null;
				_figure!.enabled = carved;
				if (_resource == 1)
				{
					// Stamina uses the whole texture for Aesir mounts, otherwise its lower or
					// upper half (upper for Odin).
					Rect stamina = aesir ? new(0f, 0f, 1f, 1f) : new(0f, mount == GlobeMount.Odin ? .5f : 0f, 1f, .5f);
					_fill.SetAperture(carved ? NavigationArt.Texture(aesir ? "midgard_inlay_slot" : "midgard_stamina_slot") : null, stamina, false);
					_glow!.SetAperture(carved ? NavigationArt.Texture(aesir ? "midgard_inlay_halo" : "midgard_stamina_glow") : null, stamina, false);
					if (carved)
					{
						_figure.texture = NavigationArt.Texture(aesir ? "stamina_" + aesirName : "midgard_stamina");
						_figure.uvRect = stamina;
					}
					_number.fontSize = carved ? 15f : 17f;
					_number.rectTransform.anchoredPosition = new(0f, carved ? 19f : 17f);
					_number.color = aesir ? style.Ink : mount == GlobeMount.Olaf ? new(1f, .87f, .65f)
						: mount == GlobeMount.Odin ? new(.89f, .94f, 1f) : Color.white;
				}
				else
				{
					_bezel!.enabled = !carved;
					// A quarter of the aperture sheet: left column for life, right for eitr, top
					// row for Odin.
					Rect socket = new(life ? 0f : .5f, mount == GlobeMount.Odin ? .5f : 0f, .5f, .5f);
					Texture2D? apertures = carved && !aesir ? NavigationArt.Texture("midgard_apertures") : null;
					// With no carved mount, or with Aesir mounts, apertures is null.
					_fill.SetAperture(apertures, socket, life);
					_glow!.SetAperture(apertures, socket, life);
					if (_ring)
					{
						_ring!.SetAperture(apertures, socket, life);
						_ringGlow!.SetAperture(apertures, socket, life);
					}
					if (!carved)
						return;
					_figure.texture = NavigationArt.Texture(aesir ? "midgard_" + aesirName : "midgard_figures");
					_figure.uvRect = aesir
						? new(life ? 0f : 1f, 0f, life ? 1f : -1f, 1f) : socket;
					// Sizes the sculpture from the fill width by the ratio of glass radius to the
					// glass's share of its tile; Aesir art uses .3125 for that share.
					float diameter = _fill.rectTransform.rect.width * MidgardGraphic.GlassRadius / (aesir ? .3125f : MidgardGraphic.GlassInTile);
					_figure.rectTransform.anchorMin = _figure.rectTransform.anchorMax = new(.5f, .5f);
					_figure.rectTransform.sizeDelta = Vector2.one * diameter;
					_figure.rectTransform.anchoredPosition = aesir ? Vector2.zero
						: new((.5f - MidgardGraphic.SocketAxis(life)) * diameter, 0f);
				}
			}

			private static T Paint<T>(string name, RectTransform parent) where T : Graphic
			{
				T graphic = Stretch(name, parent).gameObject.AddComponent<T>();
				graphic.raycastTarget = false;
				return graphic;
			}

			private static MidgardGraphic Warn(RectTransform parent, int resource)
			{
				MidgardGraphic warning = Paint<MidgardGraphic>(resource == 3 ? "Rage warning" : "Warning", parent);
				warning.Configure(MidgardLayer.Warning, resource, 1f);
				warning.enabled = false;
				return warning;
			}

			private static TMP_Text Number(string name, RectTransform parent, TMP_Text source, float size, float y, Color ink)
			{
				RectTransform rect = Stretch(name, parent);
				// Kept inactive while the text is set up and enabled only once finished.
				rect.gameObject.SetActive(false);
				rect.anchorMin = rect.anchorMax = new(.5f, .5f);
				rect.sizeDelta = new(106f, size + 8f);
				rect.anchoredPosition = new(0f, y);
				TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
				text.font = source.font;
				text.fontSharedMaterial = source.fontSharedMaterial;
				text.fontSize = size;
				text.alignment = TextAlignmentOptions.Center;
				text.textWrappingMode = TextWrappingModes.NoWrap;
				text.overflowMode = TextOverflowModes.Overflow;
				text.color = ink;
				text.raycastTarget = false;
				text.outlineColor = new(24, 18, 22, 255);
				text.outlineWidth = .16f;
				rect.gameObject.SetActive(true);
				return text;
			}

			internal void Display(GaugeReserve reserve, GaugeReserve rage, bool showEitr = false)
			{
				// Eitr shows when the flask rule allows or the editor previews it; the others show
				// when the reserve has capacity or the editor is open.
				bool visible = _resource == 2 ? showEitr || HudLayoutEditor.Previewing("midgard.eitr")
					: reserve.Capacity > 0f || HudLayoutEditor.Active;
				if (_visual.gameObject.activeSelf != visible)
					_visual.gameObject.SetActive(visible);
				if (!visible)
					return;
				ApplyMount(HudStyleSettings.Mount.Value);
				bool critical = CombatHud.Critical(reserve);
				// Adrenaline can be critical only on the widget that has the ring.
				bool rageCritical = _ring && CombatHud.Critical(rage);
				_visual.alpha = CombatHud.Opacity(critical);
				_fill.Configure(_resource == 1 ? MidgardLayer.Blade : MidgardLayer.Liquid, _resource,
					reserve.Fraction);
				// Rounded up and clamped at 0, so 12.1 shows as 13 and a negative value shows as
				// 0.
				int value = Mathf.CeilToInt(Mathf.Max(0f, reserve.Current));
				// Text is rewritten only when the shown integer changes.
				if (_lastValue != value)
				{
					_number.SetText("{0}", value);
					_lastValue = value;
				}
				ShowWarning(_glow!, _resource, critical);
				if (!_ring)
					return;
				bool visibleRage = rage.Capacity > 0f;
				if (_rageVisual!.gameObject.activeSelf != visibleRage)
					_rageVisual.gameObject.SetActive(visibleRage);
				if (!visibleRage)
					return;
				_rageVisual.alpha = CombatHud.Opacity(rageCritical);
				_ring!.Configure(MidgardLayer.Rage, 3, rage.Fraction);
				// A fraction of 0.456 shows as 46 %.
				int percent = Mathf.RoundToInt(rage.Fraction * 100f);
				if (_lastRage != percent)
				{
					_rageNumber!.SetText("{0} %", percent);
					_lastRage = percent;
				}
				ShowWarning(_ringGlow!, 3, rageCritical);
			}

			private static void ShowWarning(MidgardGraphic graphic, int resource, bool low)
			{
				// The glow lights only when the reserve is low and that resource is watched.
				bool wanted = low && GaugeWarning.Watches(resource);
				if (graphic.enabled != wanted)
					graphic.enabled = wanted;
				if (wanted)
					graphic.canvasRenderer.SetAlpha(GaugeWarning.Light(GaugeWarning.Mode.Value,
						Time.unscaledTime, GaugeWarning.Rate.Value, GaugeWarning.Strength.Value));
			}
		}
	}
}
