/*
 * Draws up to three HUD instruments over the local player's view with immediate-mode GUI: a
 * compass strip with a destination marker, a clock, and an altimeter. OnGUI decides whether
 * anything is shown, saves the GUI matrix, colour and depth, and then handles each enabled
 * instrument in turn. For each one it sets a scaled matrix placed by InstrumentRect and a faded
 * colour, calls its Draw method, and restores the saved state in a finally block. InstrumentRect
 * is static so the layout editor can use it, and it reaches the live component through _instance
 * to refresh the altitude guide. All text goes through Label and one shared GUIStyle, whose
 * fontSize and alignment are changed call by call, so each drawing step sets the values it needs.
 */
using System.Globalization;
using UnityEngine;
using static PlayerMapLayers.L10n;

namespace PlayerMapLayers {
	internal sealed class NavigationHud : MonoBehaviour {
		/// <summary>
		/// Set in Awake and cleared in OnDestroy, so the static InstrumentRect can reach the
		/// altitude guide of the live component.
		/// </summary>
		static NavigationHud _instance;

		/// <summary>
		/// Refreshed inside InstrumentRect("altimeter"), which OnGUI calls before DrawAltimeter, so
		/// the rows drawn match the height just computed.
		/// </summary>
		readonly AltitudeGuide _altitude = new AltitudeGuide();
		GUIStyle _text;
		/// <summary>
		/// Together with _lastDecimetres, this is the cache key for _altitudeText; the text is
		/// rebuilt when either one changes.
		/// </summary>
		UiLanguage _altitudeLanguage;
		string _altitudeText;
		string _time;

		void Awake() => _instance = this;

		void OnDestroy() => _instance = null;

		internal static void BeginEdit() => HudLayoutEditor.Open("clock");

		/// <summary>
		/// The screen point is ignored; the HUD captures input whenever the layout editor blocks
		/// it.
		/// </summary>
		internal static bool Captures(Vector2 screenPoint) => HudLayoutEditor.BlocksInput;

		/// <summary>
		/// Caps the requested scale so that a 230×144 reference box still fits on screen. On
		/// 1920×1080 the cap is min(8.35, 7.5) = 7.5, so a request of 1.5 passes unchanged; on a
		/// 300×200 window the cap is min(1.30, 1.39) ≈ 1.30.
		/// </summary>
		internal static float EffectiveScale(float requested) => Mathf.Min(requested, Mathf.Min(Screen.width / 230f, Screen.height / 144f));

		/// <summary>
		/// Uses the editor's per-instrument scale, falling back to the configured value, and then
		/// applies the screen cap.
		/// </summary>
		static float InstrumentScale(string id) => EffectiveScale(HudLayoutEditor.ScaleFor(id, HudLayoutEditor.InstrumentScale(id).Value));

		void OnGUI() {
			Player player = Player.m_localPlayer;
			Hud hud = Hud.instance;
			bool editing = HudLayoutEditor.Active;
			// The && binds tighter than ||, so while the layout editor is active the instruments
			// stay visible even with the large map, a menu, the inventory or the console open.
			if (!Plugin.IsEnabled || !player || !hud || !EnvMan.instance || player.IsDead() || Hud.IsUserHidden() || !editing && (MapBridge.IsLargeMapOpen() || !hud.IsVisible() || Menu.IsActive() || InventoryGui.IsVisible() || Console.IsVisible())) {
				return;
			}
			if (Event.current.type != EventType.Repaint) {
				return;
			}
			// Built lazily because GUI.skin can only be read inside OnGUI.
			if (_text == null) {
				_text = new GUIStyle(GUI.skin.label) {
					alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip, padding = new RectOffset(),
					richText = false, wordWrap = false
				};
			}
			// Reapplied on every repaint so that a change of TextFont shows at once.
			_text.font = TextFont;
			Matrix4x4 matrix = GUI.matrix;
			Color color = GUI.color;
			int depth = GUI.depth;
			// A lower depth draws above other OnGUI layers.
			GUI.depth = -40;
			try {
				UiLanguage language = Current;
				// Skipped when fully transparent. While editing, opacity is at least 0.7 so the
				// instrument can still be placed; for example, transparency 0.9 gives alpha 0.1
				// normally and 0.7 in the editor.
				if (NavigationSettings.Compass.Value && (editing || NavigationSettings.CompassTransparency.Value < 1f)) {
					float compassScale = InstrumentScale("compass");
					GUI.matrix = Matrix4x4.TRS(InstrumentRect("compass").position, Quaternion.identity, new Vector3(compassScale, compassScale, 1f));
					GUI.color = WithAlpha(color, Mathf.Max(editing ? 0.7f : 0f, 1f - NavigationSettings.CompassTransparency.Value));
					// The width is passed in compass-local units (screen width divided by scale),
					// so the span is worked out before scaling.
					DrawCompass(Screen.width / compassScale, player, language);
				}
				if (NavigationSettings.Clock.Value && (editing || NavigationSettings.ClockTransparency.Value < 1f)) {
					float clockScale = InstrumentScale("clock");
					float clockFade = 1f - NavigationSettings.ClockTransparency.Value;
					// The clock uses a pure scale with no translation, so DrawClock divides its
					// screen rect by the scale itself.
					GUI.matrix = Matrix4x4.Scale(new Vector3(clockScale, clockScale, 1f));
					GUI.color = WithAlpha(color, editing ? Mathf.Max(0.7f, clockFade) : clockFade);
					DrawClock(clockScale, EnvMan.instance.GetDayFraction());
				}
				// Altitude is measured against the zone system's water level, so the altimeter
				// needs ZoneSystem and is hidden indoors.
				if (NavigationSettings.Altimeter.Value && (editing || NavigationSettings.AltimeterTransparency.Value < 1f) && ZoneSystem.instance && !player.InInterior()) {
					float altimeterScale = InstrumentScale("altimeter");
					Rect altimeter = InstrumentRect("altimeter");
					GUI.matrix = Matrix4x4.TRS(altimeter.position, Quaternion.identity, new Vector3(altimeterScale, altimeterScale, 1f));
					GUI.color = WithAlpha(color, Mathf.Max(editing ? 0.7f : 0f, 1f - NavigationSettings.AltimeterTransparency.Value));
					// The height is converted back to unscaled local units because the matrix
					// applies the scale again.
					DrawAltimeter(player.transform.position.y - ZoneSystem.instance.m_waterLevel, altimeter.height / altimeterScale, language);
				}
			} finally {
				// Runs even if a draw throws, so other GUI layers never inherit this HUD's matrix,
				// colour or depth.
				GUI.matrix = matrix;
				GUI.color = color;
				GUI.depth = depth;
			}
		}

		/// <summary>
		/// Multiplies the existing alpha rather than replacing it, so the instrument's fade carries
		/// into every element.
		/// </summary>
		static Color WithAlpha(Color color, float opacity) => new Color(color.r, color.g, color.b, color.a * opacity);

		void DrawCompass(float width, Player player, UiLanguage language) {
			InstrumentStyle style = HudThemeSet.For(NavigationSettings.CompassTheme);
			Camera cam = Utils.GetMainCamera();
			// Follows the camera's yaw when there is a camera, otherwise the player's.
			float heading = NavigationMath.Wrap((cam ? cam.transform : player.transform).eulerAngles.y);
			float span = NavigationMath.CompassSpan(width, HudLayoutEditor.CompassExpansion);
			float center = span / 2f;
			float y = 0f;
			// The strip runs from 0 to span with its centre at span/2, and shows 120 degrees of
			// heading across its width.
			Rect rect = new Rect(center - span / 2f, y, span, 37f);
			bool horizon = !HudThemeSet.Vanilla && HudThemeSet.Horizon.Value;
			// Background choice in order: a horizon band on non-vanilla themes, then the theme's
			// band texture, then a flat fill for Compact, and otherwise a thin baseline at y 30.
			if (horizon) {
				TintedBand(rect, style.HorizonBand ?? "band_horizon", style.Midgard ? Color.white : style.Accent);
			} else if (style.Band != null) {
				TintedBand(rect, style.Band, (style.Midgard || !HudThemeSet.FollowsGauges(NavigationSettings.CompassTheme)) ? Color.white : style.Accent);
			} else if (style.Theme == NavigationTheme.Compact) {
				Fill(rect, Back);
			} else {
				Fill(new Rect(rect.x, y + 30f, span, 1f), new Color(0.08f, 0.1f, 0.11f, 0.6f));
			}
			// Uses 5° ticks on wide strips and 15° otherwise. Example: heading 350 with step 15
			// gives first = ceil(290/15) = 20 and last = floor(410/15) = 27, so marks run from 300
			// to 405; values above 360 work because labels use modulo.
			int step = span >= 620f ? 5 : 15;
			int first = Mathf.CeilToInt((heading - 60f) / step);
			int last = Mathf.FloorToInt((heading + 60f) / step);
			for (int index = first; index <= last; index++) {
				int mark = index * step;
				// Each degree is span/120 pixels away from the centre.
				float x = center + (mark - heading) * span / 120f;
				// On the horizon band, ticks are invisible within 6 px of either edge and reach
				// full strength at 42 px.
				float fade = horizon ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(6f, 42f, Mathf.Min(x, span - x))) : 1f;
				bool labelled = mark % 45 == 0;
				// Only multiples of 45° get a letter, and none closer than 12 px to an edge.
				if (labelled && Mathf.Abs(x - center) < span / 2f - 12f) {
					// The double modulo handles negative marks: -45 gives -1 % 8 = -1, plus 8
					// gives 7, which is NW.
					int direction = (mark / 45 % 8 + 8) % 8;
					Label(new Rect(x - 21f, y + 2f, 42f, 20f), Pick(language, EnDirections[direction], FrDirections[direction]), 14, WithAlpha(style.Ink, fade));
				}
				// Tick heights are 6 px at labelled marks, 3 px at other 15° marks and 2 px at the
				// rest.
				int height = labelled ? 6 : mark % 15 == 0 ? 3 : 2;
				Fill(new Rect(x, y + 30f - height, 1f, height), WithAlpha(style.Accent, fade));
			}
			// Centre lubber line marking the current heading.
			Fill(new Rect(center - 1f, y + 28f, 2f, 9f), style.Accent);
			Minimap.PinData destination = Landmarks.Destination;
			CompassRoute.Stop? stop = CompassRoute.Current;
			// An active route stop takes priority over the landmark destination.
			if (stop == null && destination == null) {
				return;
			}
			Vector3 delta = (stop?.Point ?? destination.m_pos) - player.transform.position;
			// Atan2(x, z) measures the bearing clockwise from +z, the same frame as the camera
			// yaw.
			float destinationAngle = NavigationMath.SignedAngle(heading, Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg);
			Minimap.PinType type = stop.HasValue ? (Minimap.PinType)stop.Value.Type : destination.m_type;
			Landmark landmark = Landmarks.Find(type);
			// Name fallback order: the stop label, then the localized pin name, then the landmark
			// label when the pin has no name, and finally "Waypoint" in the call below.
			string name = stop?.Label ?? (string.IsNullOrEmpty(destination.m_name) ? landmark?.Label : Localization.instance.Localize(destination.m_name));
			string distance = Mathf.RoundToInt(new Vector2(delta.x, delta.z).magnitude) + " " + Unit(language);
			// CompassRoute.Next + 1 is added as integers before the string concatenation, giving a
			// 1-based "2/5". It is shown only on routes with more than one stop.
			DrawDestination(span, destinationAngle, landmark, type, name ?? Pick("Waypoint", "Étape GPS"), distance, (stop.HasValue && CompassRoute.Count > 1) ? CompassRoute.Next + 1 + "/" + CompassRoute.Count : "", style);
		}

		void DrawDestination(float span, float angle, Landmark mark, Minimap.PinType type, string name, string distance, string step, InstrumentStyle style) {
			// Angle 0 maps to the centre and ±60° to the edges, clamped 9 px inside. With span 600
			// and angle 30, the marker sits at 600 × 0.75 = 450.
			float marker = Mathf.Clamp(span * (0.5f + angle / 120f), 9f, span - 9f);
			// Outside the visible ±60°, the marker triangle is turned 90° to point sideways toward
			// the target.
			bool edge = Mathf.Abs(angle) > 60f;
			Vector2 pivot = new Vector2(marker, 34f);
			Matrix4x4 panel = GUI.matrix;
			// RotateAroundPivot takes its pivot in screen space, so the pivot goes through the compass's matrix.
			GUIUtility.RotateAroundPivot(edge ? (angle > 0 ? 90 : -90) : 0, panel.MultiplyPoint(pivot));
			// Rows 1, 3, 5, 7 and 9 px wide form a downward-pointing triangle from y 32 to y 36.
			for (int o = 0; o < 5; o++) {
				Fill(new Rect(marker - o, 32 + o, 2 * o + 1, 1f), style.Accent);
			}
			// Undoes the rotation before the label pill is drawn.
			GUI.matrix = panel;
			_text.fontSize = 14;
			float distanceWidth = _text.CalcSize(new GUIContent(distance)).x + 14f;
			float stepWidth = step.Length == 0 ? 0f : _text.CalcSize(new GUIContent(step)).x + 9f;
			// The pill fits its contents, but is at least 116 px and at most 279 px wide, and
			// never wider than the strip minus 4.
			float width = Mathf.Min(span - 4f, 279f, Mathf.Max(116f, 35f + _text.CalcSize(new GUIContent(name)).x + distanceWidth + stepWidth + 9f));
			Rect pill = new Rect((span - width) / 2f, 42f, width, 25f);
			Color badge = Color.Lerp(new Color(0.047f, 0.06f, 0.07f, 0.94f), WithAlpha(style.Accent, 0.94f), 0.13f);
			Rounded(pill, badge, 8f);
			Fill(new Rect(pill.x + 9f, pill.y, pill.width - 18f, 1f), WithAlpha(style.Accent, 0.82f));
			Rect iconRect = new Rect(pill.x + 4f, pill.y + 2f, 21f, 21f);
			if (mark != null) {
				GUI.DrawTexture(iconRect, NavigationArt.Texture(mark.Art));
			} else {
				Sprite icon = null;
				if (Minimap.instance) {
					// Falls back to the minimap's sprite for this pin type.
					foreach (Minimap.SpriteData data in Minimap.instance.m_icons) {
						if (data.m_name == type) {
							icon = data.m_icon;
							break;
						}
					}
				}
				if (icon) {
					Texture2D texture = icon.texture;
					Rect source = icon.rect;
					// The sprite may be part of an atlas, so its pixel rect is divided by the
					// texture size to get UV coordinates.
					GUI.DrawTextureWithTexCoords(iconRect, texture, new Rect(source.x / texture.width, source.y / texture.height, source.width / texture.width, source.height / texture.height));
				} else {
					Label(iconRect, "◆", 15, style.Accent);
				}
			}
			float capsuleX = pill.xMax - distanceWidth - 3f;
			Rounded(new Rect(capsuleX, pill.y + 3f, distanceWidth, 19f), WithAlpha(style.Accent, 0.2f), 6f);
			Label(new Rect(capsuleX, pill.y + 2f, distanceWidth, 21f), distance, 14, style.Ink);
			// The title sits between the icon (x + 29) and the step and distance text, and is kept
			// at least 1 px wide.
			Rect titleArea = new Rect(pill.x + 29f, pill.y + 1f, Mathf.Max(1f, capsuleX - pill.x - 33f - stepWidth), 23f);
			// _text is shared, so left alignment is set only for the name and centre alignment is
			// restored right after.
			_text.alignment = TextAnchor.MiddleLeft;
			Label(titleArea, FitName(name, titleArea.width), 14, Color.white);
			_text.alignment = TextAnchor.MiddleCenter;
			if (stepWidth > 0f) {
				Label(new Rect(capsuleX - stepWidth, pill.y + 2f, stepWidth, 21f), step, 11, style.Accent);
			}
		}

		/// <summary>
		/// Binary search for the longest prefix that fits together with an ellipsis. The invariant
		/// is that a prefix of length low fits; rounding middle up guarantees progress when high =
		/// low + 1.
		/// </summary>
		string FitName(string name, float width) {
			_text.fontSize = 14;
			if (_text.CalcSize(new GUIContent(name)).x <= width) {
				return name;
			}
			float available = width - _text.CalcSize(new GUIContent("…")).x;
			int low = 0, high = name.Length;
			while (low < high) {
				int middle = (low + high + 1) / 2;
				if (_text.CalcSize(new GUIContent(name.Substring(0, middle))).x <= available) {
					low = middle;
				} else {
					high = middle - 1;
				}
			}
			// Steps back one character so a surrogate pair is never split in half.
			if (low > 0 && char.IsHighSurrogate(name[low - 1])) {
				low--;
			}
			return name.Substring(0, low) + "…";
		}

		/// <summary>
		/// Uses the DrawTexture overload with a border radius, tinted by the current GUI colour so
		/// fades apply.
		/// </summary>
		static void Rounded(Rect rect, Color color, float radius) => GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, GUI.color * color, 0f, radius);

		static void TintedBand(Rect rect, string name, Color tint) {
			Color previous = GUI.color;
			GUI.color = previous * tint;
			DrawBand(rect, NavigationArt.Texture(name));
			GUI.color = previous;
		}

		/// <summary>
		/// Three-slice draw: the outer quarters of the texture become end caps and the middle half
		/// stretches. A 600×37 band gets caps of 37 px and a 526 px middle; the caps never exceed
		/// half the width.
		/// </summary>
		static void DrawBand(Rect rect, Texture2D texture) {
			float cap = Mathf.Min(rect.height, rect.width / 2f);
			GUI.DrawTextureWithTexCoords(new Rect(rect.x, rect.y, cap, rect.height), texture, new Rect(0f, 0f, 0.25f, 1f));
			GUI.DrawTextureWithTexCoords(new Rect(rect.x + cap, rect.y, rect.width - 2f * cap, rect.height), texture, new Rect(0.25f, 0f, 0.5f, 1f));
			GUI.DrawTextureWithTexCoords(new Rect(rect.xMax - cap, rect.y, cap, rect.height), texture, new Rect(0.75f, 0f, 0.25f, 1f));
		}

		/// <summary>
		/// Starts at -1 so the first digital draw builds _time.
		/// </summary>
		int _minute = -1;

		void DrawClock(float scale, float fraction) {
			InstrumentStyle style = HudThemeSet.For(NavigationSettings.ClockTheme);
			bool digital = style.Dial == null;
			Rect area = InstrumentRect("clock");
			// Converts the screen rect into the scaled space set by OnGUI's pure-scale matrix.
			Rect local = new Rect(area.position / scale, area.size / scale);
			if (Event.current.type != EventType.Repaint) {
				return;
			}
			if (digital) {
				// The string is rebuilt only when the minute changes; minute 870, for example,
				// becomes "14:30".
				int minute = NavigationMath.Minute(fraction);
				if (_minute != minute) {
					_minute = minute;
					_time = (minute / 60).ToString("00", CultureInfo.InvariantCulture) + ":"
						+ (minute % 60).ToString("00", CultureInfo.InvariantCulture);
				}
				Label(local, _time, 21, Color.white);
				return;
			}
			// Position and size are rounded in screen pixels before unscaling, which keeps the
			// dial pixel-aligned.
			float diameter = Mathf.Round(area.width) / scale;
			Rect face = new Rect(Mathf.Round(area.x) / scale, Mathf.Round(area.y) / scale, diameter, diameter);
			Color previous = GUI.color;
			// The dial is tinted with the accent only for non-Midgard themes that follow the
			// gauges.
			if (!style.Midgard && HudThemeSet.FollowsGauges(NavigationSettings.ClockTheme)) {
				GUI.color = previous * style.Accent;
			}
			GUI.DrawTexture(face, NavigationArt.Texture(style.Dial));
			GUI.color = previous;
			Texture2D hand = NavigationArt.Texture("clock_hand");
			float radius = diameter * 0.5f;
			Matrix4x4 matrix = GUI.matrix;
			// The hand is drawn pointing up and rotated by 180 + fraction × 360. It points down at
			// fraction 0 and up at fraction 0.5, a 24-hour dial with noon at the top.
			GUI.matrix = matrix * Matrix4x4.TRS(face.center, Quaternion.Euler(0f, 0f, 180f + fraction * 360f), Vector3.one);
			// The pivot lies 0.78125 of the length from the hand's tip, so the hand overhangs the
			// centre slightly.
			GUI.DrawTexture(new Rect(-radius / 8f, -radius * 0.78125f, radius / 4f, radius), hand);
			GUI.matrix = matrix;
		}

		/// <summary>
		/// Returns the instrument's screen rect as its base size times scale, placed at a
		/// normalized anchor through HudPlacement.At. The clock is 112×26 when digital and 94×94
		/// with a dial.
		/// </summary>
		internal static Rect InstrumentRect(string id) {
			Vector2 size;
			Vector2 anchor;
			NavigationHud instance = _instance;
			if (id == "clock") {
				size = (HudThemeSet.For(NavigationSettings.ClockTheme).Dial == null ? new Vector2(112f, 26f) : new Vector2(94f, 94f)) * InstrumentScale(id);
				anchor = new Vector2(NavigationSettings.ClockX.Value, NavigationSettings.ClockY.Value);
			} else if (id == "compass") {
				float scale = InstrumentScale(id);
				size = new Vector2(NavigationMath.CompassSpan(Screen.width / scale, HudLayoutEditor.CompassExpansion), 70f) * scale;
				anchor = new Vector2(0.5f, NavigationMath.Normalized(11f * scale, Screen.height, size.y));
			} else {
				int rows = 0;
				// Side effect: refreshes the altitude guide, whose row count sets the altimeter's
				// height. In the list view, 3 rows give 32 + 63 = 95 local units.
				if (instance && NavigationSettings.AltitudeMarkers.Value && Player.m_localPlayer && ZoneSystem.instance && !Player.m_localPlayer.InInterior()) {
					instance._altitude.Update(ZoneSystem.instance, Player.m_localPlayer.GetCurrentBiome(), Current, Time.unscaledTime);
					rows = instance._altitude.Rows;
				}
				size = ((NavigationSettings.AltimeterView.Value == AltitudeView.Tiers ? new Vector2(232f, rows > 0 ? 80f : 34f) : new Vector2(198f, 32f + 21 * rows)) * InstrumentScale(id));
				anchor = new Vector2(0.9f, 0.48f);
			}
			// A position saved in the editor overrides the default anchor only while HudLayout is
			// enabled.
			if (NavigationSettings.HudLayout.Value && HudLayoutEditor.PositionFor(id, out Vector2 custom)) {
				anchor = custom;
			}
			return HudPlacement.At(anchor, size);
		}

		void DrawAltimeter(float metres, float height, UiLanguage language) {
			InstrumentStyle style = HudThemeSet.For(NavigationSettings.AltimeterTheme);
			// Rounding to decimetres means the text is rebuilt only when the shown value changes.
			// _lastDecimetres starts at int.MinValue, so the first call always builds it.
			int decimetres = Mathf.RoundToInt(metres * 10f);
			if (decimetres != _lastDecimetres || _altitudeLanguage != language) {
				_lastDecimetres = decimetres;
				_altitudeLanguage = language;
				_altitudeText = AltitudeGuide.Metres(decimetres / 10f, language) + " " + Unit(language);
			}
			if (NavigationSettings.AltimeterView.Value == AltitudeView.Tiers) {
				DrawTiers(style, metres, height, language);
				return;
			}
			// List view: 198 wide, a 30-high header, then resource rows 21 high starting at y 31.
			Fill(new Rect(0f, 0f, 198f, height), Back);
			if (style.Band != null) {
				TintedBand(new Rect(0f, 0f, 198f, 30f), style.AltimeterBand ?? style.Band, (style.Midgard || !HudThemeSet.FollowsGauges(NavigationSettings.AltimeterTheme)) ? Color.white : style.Accent);
			}
			Fill(new Rect(0f, 0f, 3f, height), style.Accent);
			Label(new Rect(style.Midgard ? 25 : 7, 2f, 68f, 26f), Pick(language, "Altitude", "Altitude"), 14, style.Ink);
			Label(new Rect(style.Midgard ? 87 : 76, 0f, style.Midgard ? 87 : 118, 30f), _altitudeText, 19, style.Ink);
			if (!NavigationSettings.AltitudeMarkers.Value) {
				return;
			}
			int row = 31;
			for (int type = 0; type < _altitude.ResourceCount; type++) {
				if (!_altitude.Closest(type, metres, out AltitudeGuide.Band band)) {
					continue;
				}
				// Direction 0 means the player is inside the band, shown as a dot in the accent
				// colour; otherwise an arrow points toward the band in ink.
				int direction = band.Direction(metres);
				Color arrow = direction == 0 ? style.Accent : style.Ink;
				Label(new Rect(5f, row, 16f, 19f), direction == 0 ? "●" : direction > 0 ? "↑" : "↓", 13, arrow);
				Label(new Rect(21f, row, 78f, 19f), band.Name, 12, AltitudeGuide.Ink(type));
				Label(new Rect(98f, row, 97f, 19f), band.Range, 12, arrow);
				row += 21;
			}
		}

		void DrawTiers(InstrumentStyle style, float metres, float height, UiLanguage language) {
			// Tier view: the current band is centred, the next band above sits at the top and the
			// next below at the bottom.
			float middle = height / 2f;
			Fill(new Rect(0f, 0f, 232f, height), Back);
			if (style.Band != null) {
				TintedBand(new Rect(0f, middle - 16f, 232f, 32f), style.AltimeterBand ?? style.Band, (style.Midgard || !HudThemeSet.FollowsGauges(NavigationSettings.AltimeterTheme)) ? Color.white : style.Accent);
			}
			Fill(new Rect(0f, 0f, 3f, height), style.Accent);
			// A default Tiers value carries no steps, so only the plain altitude is shown.
			AltitudeGuide.Tiers tiers = NavigationSettings.AltitudeMarkers.Value ? _altitude.At(metres) : default;
			if (tiers.Above is AltitudeGuide.Step above) {
				Label(new Rect(3f, 1f, 226f, 21f), "↑  " + above.Label, 13, AltitudeGuide.Ink(above.Resource));
			}
			if (tiers.Below is AltitudeGuide.Step below) {
				Label(new Rect(3f, height - 23f, 226f, 21f), "↓  " + below.Label, 13, AltitudeGuide.Ink(below.Resource));
			}
			// The separator depends on language: French puts a space before the colon, and Chinese
			// uses a full-width colon.
			string gap = language == UiLanguage.French ? " : " : IsChinese(language) ? "：" : ": ";
			string label = Pick(language, "Altitude", "Altitude") + gap;
			string text = label + _altitudeText;
			string highlighted = null;
			if (tiers.Current is AltitudeGuide.Step current) {
				string band = current.Band.Name, altitude = " – " + _altitudeText;
				text = label + band + altitude;
				string ink = ColorUtility.ToHtmlStringRGB(AltitudeGuide.Ink(current.Resource));
				// The rich-text copy is used only for the foreground, so the colour tags never
				// appear in the shadow, which draws the plain text.
				highlighted = label + "<color=#" + ink + ">" + band + "</color>" + altitude;
			}
			_text.fontSize = 17;
			float width = _text.CalcSize(new GUIContent(text)).x;
			float inset = style.Midgard ? 25 : 6;
			// Shrinks the font in proportion to fit. With inset 6 and a measured width of 260 at
			// size 17, 17 × 212 / 260 ≈ 13.9 gives 13; the result is clamped to 10–17.
			int size = Mathf.Clamp(Mathf.FloorToInt(17f * (232f - 2f * inset - 8f) / Mathf.Max(1f, width)), 10, 17);
			Label(new Rect(inset, middle - 16f, 232f - 2f * inset, 32f), text, size, style.Ink, highlighted);
		}

		/// <summary>
		/// Multiplies by GUI.color so the instrument's fade also applies to fills.
		/// </summary>
		static void Fill(Rect rect, Color color) {
			Color previous = GUI.color;
			GUI.color = previous * color;
			GUI.DrawTexture(rect, Texture2D.whiteTexture);
			GUI.color = previous;
		}

		/// <summary>
		/// Draws a black shadow offset by 1 px with the same alpha, then the foreground. Rich text
		/// is on only when a formatted string is given and is switched back off afterward.
		/// </summary>
		void Label(Rect rect, string text, int size, Color color, string formatted = null) {
			_text.fontSize = size;
			Rect foreground = rect;
			rect.position += Vector2.one;
			_text.normal.textColor = WithAlpha(Color.black, color.a);
			GUI.Label(rect, text, _text);
			_text.normal.textColor = color;
			_text.richText = formatted != null;
			GUI.Label(foreground, formatted ?? text, _text);
			_text.richText = false;
		}

		int _lastDecimetres = int.MinValue;

		/// <summary>
		/// Indexed clockwise from north in 45° steps.
		/// </summary>
		static readonly string[] EnDirections = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
		static readonly string[] FrDirections = { "N", "NE", "E", "SE", "S", "SO", "O", "NO" };
		static readonly Color Back = new Color(0.055f, 0.083f, 0.095f, 0.84f);
	}
}
