/*
 * Wraps one HUD element's RectTransform so the layout editor can measure it in screen pixels, move
 * it to a chosen point, scale and fade it, and later put it back. Measuring always goes through
 * Project, which maps the element's world corners into the root canvas's pixel rect and flips y so
 * the origin is at the top left. Apply, ApplyAppearance and RestorePosition share saved state:
 * each records what it last wrote and undoes it only while the live value still matches. A change
 * made by other code in between is kept and becomes the new base.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers
{
	internal sealed class HudPart
	{
		internal readonly string Id;
		internal readonly string English;
		internal readonly string French;
		internal readonly RectTransform Target;
		private readonly RectTransform _bounds;
		private readonly RawImage? _sculpture;
		private readonly RawImage? _bezel;
		/// <summary>
		/// Filled on the first width change and reused afterwards.
		/// </summary>
		private TMP_Text[]? _widthLabels;
		/// <summary>
		/// Index of this part in HudStyleSettings.BarIds, or -1 when it is not a bar, which makes
		/// ScreenRect skip the instrument lookup.
		/// </summary>
		private readonly int _resource;
		private readonly Canvas? _canvas;
		private readonly RectTransform? _canvasRect;
		private Vector2 _original;
		private Vector2 _lastApplied;
		private bool _moved;
		private bool _scaled;
		private bool _faded;
		private bool _ownGroup;
		private Vector3 _baseScale;
		private Vector3 _appliedScale;
		private CanvasGroup? _group;
		private float _baseAlpha;
		private float _appliedAlpha;
		internal string Label => Id.StartsWith("viking.", StringComparison.Ordinal)
			? "ValheimHUD · " + L10n.Pick(English, French) : L10n.Pick(English, French);
		/// <summary>
		/// Width factor already counter-applied to the child labels; 1 means they are untouched.
		/// </summary>
		private float _labelWidth = 1f;

		internal HudPart(string id, string en, string fr, RectTransform target,
			RectTransform? bounds = null)
		{
			Id = id; English = en; French = fr; Target = target;
			_resource = Array.IndexOf(HudStyleSettings.BarIds, id);
			// Without explicit bounds the element itself is measured.
			_bounds = bounds ? bounds! : target;
			if (id is "midgard.health" or "midgard.eitr")
			{
				_sculpture = target.Find("Visual/Sculpture")?.GetComponent<RawImage>();
				_bezel = target.Find("Visual/Bronze")?.GetComponent<RawImage>();
			}

			Canvas? canvas = target.GetComponentInParent<Canvas>(true);
			// Projection uses the root canvas, whose pixel rect covers the screen area being
			// measured.
			_canvas = canvas ? canvas.rootCanvas : null;
			_canvasRect = _canvas ? _canvas!.transform as RectTransform : null;
		}

		/// <summary>
		/// Reused corner buffer for Project.
		/// </summary>
		private readonly Vector3[] _corners = new Vector3[4];

		/// <summary>
		/// Crops the rect to the painted wood of the globe artwork when both images exist;
		/// otherwise it falls back to ScreenRect.
		/// </summary>
		internal Rect VisualRect()
		{
			if (!_sculpture || !_bezel)
				return ScreenRect();
			bool health = Id == "midgard.health", odin = HudStyleSettings.Mount.Value == GlobeMount.Odin;
			bool carved = HudStyleSettings.Mount.Value != GlobeMount.Off && _sculpture!.enabled;
			const float size = 512f;
			// Rectangles are in pixels of a 512-wide artwork, chosen by whether the sculpture is
			// shown, the mount and health versus eitr.
			Rect wood = carved
				? odin ? (health ? new(20f, 20f, 468f, 483f) : new(27f, 23f, 466f, 468f))
				: health ? new(36f, 40f, 448f, 454f) : new(29f, 45f, 457f, 459f)
				: new(health ? 5f : 8f, 4f, size - 13f, size - 6f);
			if (carved && HudStyleSettings.Mount.Value >= GlobeMount.Freyja)
			{
				wood = HudStyleSettings.Mount.Value switch
				{
					GlobeMount.Freyja => new(25f, 8f, 466f, 488f),
					GlobeMount.Jormungandr => new(26f, 3f, 459f, 481f),
					GlobeMount.Thor => new(34f, 29f, 453f, 450f),
					_ => new(9f, 0f, 499f, 507f),
				};
				// The eitr art is mirrored, so x is reflected: for Thor, xMax = 34 + 453 = 487,
				// giving x = 512 - 487 = 25.
				if (!health)
					wood.x = size - wood.xMax;
			}
			RawImage image = carved ? _sculpture! : _bezel!;
			Rect bounds = Project(image.rectTransform);
			// Scales the art rect onto the projected image, e.g. wood.x 20 on a 162-pixel image
			// gives an offset of 20 / 512 × 162 ≈ 6.3.
			return new(bounds.x + wood.x / size * bounds.width, bounds.y + wood.y / size * bounds.height,
				wood.width / size * bounds.width, wood.height / size * bounds.height);
		}

		internal Rect ScreenRect()
		{
			if (!_canvasRect || !_bounds)
				return default;
			RectTransform? current = _resource < 0 ? null : HudStyleController.InstrumentBounds(_resource);
			// The instrument rect is used only while it sits under Target; otherwise the whole
			// bounds are measured.
			if (!current || !current!.IsChildOf(Target))
				return Project(_bounds);
			Rect bezel = Project(current!), outer = Project(_bounds);
			// Health takes the union of bezel and outer bounds; other bars use the bezel alone.
			return _resource == GaugeReserve.Health
				? Rect.MinMaxRect(Mathf.Min(bezel.xMin, outer.xMin), Mathf.Min(bezel.yMin, outer.yMin),
					Mathf.Max(bezel.xMax, outer.xMax), Mathf.Max(bezel.yMax, outer.yMax))
				: bezel;
		}

		private Rect Project(RectTransform bounds)
		{
			bounds.GetWorldCorners(_corners);
			Vector2 min = new(float.PositiveInfinity, float.PositiveInfinity), max = new(float.NegativeInfinity, float.NegativeInfinity);
			Rect reference = _canvasRect!.rect, pixel = _canvas!.pixelRect;
			// Guards the division by the reference size below.
			if (reference.width <= 0f || reference.height <= 0f)
				return default;
			foreach (Vector3 point in _corners)
			{
				Vector3 local = _canvasRect.InverseTransformPoint(point);
				Vector2 screen = new(pixel.x + (local.x - reference.x) * pixel.width / reference.width,
					pixel.y + (local.y - reference.y) * pixel.height / reference.height);
				min = Vector2.Min(min, screen);
				max = Vector2.Max(max, screen);
			}
			// y becomes top-down and the size is floored at 1 pixel, so a collapsed element still
			// has an area.
			return new(min.x, Screen.height - max.y, Mathf.Max(1f, max.x - min.x), Mathf.Max(1f, max.y - min.y));
		}

		internal void Apply(Vector2 point)
		{
			if (!Target || !_canvasRect || !Target.gameObject.activeInHierarchy || Target.parent is not RectTransform parent)
				return;
			// Centered parts are placed by the middle of their visual rect; others by their screen
			// rect.
			bool center = HudLayoutEditor.UsesCenter(Id);
			Rect current = center ? VisualRect() : ScreenRect();
			Rect target = center ? HudPlacement.Centered(point, current.size) : HudPlacement.At(point, current.size);
			Vector2 native = Target.anchoredPosition;
			// Takes a new restore point on the first move, or when something else has moved the
			// element since the last Apply.
			if (!_moved || (native - _lastApplied).sqrMagnitude > 0.0001f)
				_original = native;
			Rect screenRect = _canvas!.pixelRect;
			if (screenRect.width <= 0f || screenRect.height <= 0f)
				return;
			Vector2 delta = target.position - current.position;
			Rect canvas = _canvasRect.rect;
			// Screen pixels are scaled to canvas units, y negated back to bottom-up, then carried
			// through world space into the parent's local space.
			Vector2 change = parent.InverseTransformVector(
				_canvasRect.TransformVector(new(delta.x * canvas.width / screenRect.width, -delta.y * canvas.height / screenRect.height, 0f)));
			_lastApplied = native + change;
			// Tiny changes are not written, so the layout is not dirtied each frame.
			if (change.sqrMagnitude > 1e-6f)
				Target.anchoredPosition = _lastApplied;
			_moved = true;
		}

		internal void RestorePosition()
		{
			// Restores only if the element still sits where Apply left it.
			if (_moved && Target && (Target.anchoredPosition - _lastApplied).sqrMagnitude < 0.0001f)
				Target.anchoredPosition = _original;
			_moved = false;
		}

		internal void ApplyAppearance(Vector2 value, float width = 1f)
		{
			if (!Target)
				return;
			// value.x is a uniform scale, width an extra horizontal factor, value.y an alpha
			// factor.
			if (value.x != 1f || width != 1f)
			{
				if (!_scaled || Target.localScale != _appliedScale)
					_baseScale = Target.localScale;
				// Base (1,1,1), value.x 1.2 and width 1.5 give (1.8, 1.2, 1).
				_appliedScale = new Vector3(_baseScale.x * value.x * width, _baseScale.y * value.x, _baseScale.z);
				if (Target.localScale != _appliedScale)
					Target.localScale = _appliedScale;
				_scaled = true;
			}
			else if (_scaled)
			{
				if (Target.localScale == _appliedScale)
					Target.localScale = _baseScale;
				_scaled = false;
			}
			if (width != _labelWidth)
			{
				_widthLabels ??= Target.GetComponentsInChildren<TMP_Text>(true);
				// Counter-scales labels by old/new width so text is not stretched: going from 1 to
				// 1.5 turns a label x scale of 1 into 0.667.
				foreach (TMP_Text text in _widthLabels!)
					if (text)
						text.transform.localScale = new Vector3(text.transform.localScale.x * _labelWidth / width,
							text.transform.localScale.y, text.transform.localScale.z);
				_labelWidth = width;
			}
			if (value.y != 1f)
			{
				if (!_group)
				{
					// An existing CanvasGroup is reused; only a group added here is destroyed on
					// reset.
					_group = Target.GetComponent<CanvasGroup>();
					_ownGroup = !_group;
					if (_ownGroup)
						_group = Target.gameObject.AddComponent<CanvasGroup>();
				}
				// Re-reads the base alpha if another component changed it after the last fade.
				if (!_faded || !Mathf.Approximately(_group!.alpha, _appliedAlpha))
					_baseAlpha = _group!.alpha;
				_appliedAlpha = _baseAlpha * value.y;
				if (!Mathf.Approximately(_group.alpha, _appliedAlpha))
					_group.alpha = _appliedAlpha;
				_faded = true;
			}
			else if (_faded)
			{
				if (_group && Mathf.Approximately(_group.alpha, _appliedAlpha))
					_group.alpha = _baseAlpha;
				if (_ownGroup && _group)
					UnityEngine.Object.Destroy(_group);
				_group = null;
				_faded = _ownGroup = false;
			}
		}

		internal void Restore()
		{
			RestorePosition();
			// Vector2.one with the default width clears scaling, label compensation and fading.
			ApplyAppearance(Vector2.one);
		}
	}
}
