/*
 * Draws themed resource gauges and the settings screen that chooses their look.
 * ResourceGaugeGraphic rebuilds its mesh only when Configure receives a different motif, resource
 * or fill, stacking beveled plates for frame, slot, trailing fill and fill, then motif ornaments.
 * HudStyleSettings binds the config entries (map frames, the whole-set model, the Midgard mount,
 * and a motif and model per resource) and draws IMGUI pickers that write straight into those
 * entries. ModelFor and Frame.EffectiveTheme resolve what is shown, in which a vanilla theme set,
 * then a whole set, override the per-resource choices. Bind must run before any Draw method or
 * ModelFor, since it fills the static entries and arrays they read.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers
{
    // Themed bar gauge: a beveled frame, a slot, a trailing fill and the current fill,
    // with motif ornaments along the fill.
    internal sealed class ResourceGaugeGraphic : HudStyleGraphic
    {
        /// <summary>
        /// Last configured state; Configure compares against it so an unchanged gauge does not
        /// rebuild its mesh.
        /// </summary>
        private HudMotif _style;
        private int _resource;
        private float _value;
        private float _trail;

        /// <summary>
        /// Indexed by the resource passed to Configure, so that value must be 0 to 3.
        /// </summary>
        private static readonly Color32[] ResourceColors =
        {
            new Color32(209, 69, 66, 255), new Color32(228, 189, 72, 255),
            new Color32(165, 119, 241, 255), new Color32(245, 109, 50, 255)
        };

        internal void Configure(int resource, HudMotif style, float value, float trail)
        {
            // NaN fill becomes 0 and NaN trail copies the fill, so no trailing plate is drawn;
            // other values are clamped, e.g. 1.4 becomes 1.
            value = float.IsNaN(value) ? 0f : Mathf.Clamp01(value);
            trail = float.IsNaN(trail) ? value : Mathf.Clamp01(trail);
            // On the first call the defaults are Original and resource 0, so Configure(0,
            // Original, 0, 0) dirties nothing, which matches OnPopulateMesh drawing nothing for
            // Original.
            if (_style == style && _resource == resource &&
                Mathf.Approximately(_value, value) && Mathf.Approximately(_trail, trail))
                return;
            _style = style; _resource = resource; _value = value; _trail = trail;
            SetVerticesDirty();
        }

        private static void Plate(VertexHelper v, float left, float right, float y,
            float h, float bevel, Color low, Color high)
        {
            if (right - left < 0.01f || h < 0.01f)
                return;
            // The bevel is capped by width and height, e.g. bevel 9, width 100, height 20 gives
            // min(9, 28, 9.6) = 9, so the two bevels never take more than 56% of the width.
            float x = Mathf.Min(new[] { bevel, (right - left) * 0.28f, h * 0.48f });
            float yt = y + h, yc = y + h * 0.5f;
            // Repeating the point at mid-height collapses this quad into a left-pointing triangle;
            // the third quad does the same on the right.
            Quad(v, new Vector2(left, yc), new Vector2(left + x, y),
                new Vector2(left + x, yt), new Vector2(left, yc), low, high);
            Quad(v, new Vector2(left + x, y), new Vector2(right - x, y),
                new Vector2(right - x, yt), new Vector2(left + x, yt), low, high);
            Quad(v, new Vector2(right - x, y), new Vector2(right, yc),
                new Vector2(right, yc), new Vector2(right - x, yt), low, high);
        }

        /// <summary>
        /// Rebuilds the whole mesh after SetVerticesDirty; later plates are added after earlier
        /// ones so they overlay them.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            // Original or a near-empty rect leaves the mesh cleared, drawing nothing.
            if (_style == HudMotif.Original || r.width <= 1f || r.height <= 1f)
                return;

            float h = r.height, w = r.width, x = r.xMin, y = r.yMin, mid = r.center.y;
            Color accent = Accent(_style);
            Color stone = ResourceColors[_resource], plate = new Color(0.065f, 0.073f, 0.083f, 1f);
            // Rim scales with height but stays between 1 and 2.4, e.g. height 10 gives 1.2, height
            // 30 gives 2.4, height 5 gives 1.
            float rim = Mathf.Clamp(h * 0.12f, 1f, 2.4f);
            // Bronze uses a shallow bevel; every other motif gets near-pointed ends, still capped
            // inside Plate.
            float bevel = _style == HudMotif.Bronze ? h * 0.17f : h * 0.45f;

            // Frame, slot, trailing fill, then the current fill.
            Plate(v, x, r.xMax, y, h, bevel, Color.Lerp(plate, accent, 0.45f), accent);
            // Inner slot rect, inset by the rim on every side.
            float il = x + rim, iw = w - rim * 2f, iy = y + rim, ih = h - rim * 2f;
            Plate(v, il, il + iw, iy, ih, bevel, plate, Color.Lerp(plate, stone, 0.18f));
            // The trailing plate spans from the slot start to the trail, and the fill drawn next
            // covers its start, leaving only the strip between fill and trail visible.
            if (_trail > _value)
                Plate(v, il, il + iw * _trail, iy, ih, bevel,
                    Color.Lerp(stone, plate, 0.55f), Color.Lerp(stone, Color.white, 0.45f));
            // fw is the absolute x where the fill ends, not a width.
            float fw = il + iw * _value;
            Plate(v, il, fw, iy, ih, bevel, Color.Lerp(stone, plate, 0.45f),
                Color.Lerp(stone, Color.white, 0.23f));

            // Ornaments along the fill, one per step.
            float step = Mathf.Max(9f, ih * (_style == HudMotif.Fjord ? 2f : 1.15f));
            // Ornaments stop 3 units short of the fill end, e.g. il 2.4, fw 100, step 17.48 places
            // five at 19.88 to 89.8; a zero fill places none.
            for (float px = il + step; px + 3f < fw; px += step)
            {
                Vector2 o = new Vector2(px, mid); Color c = Alpha(plate, 0.64f);
                switch (_style)
                {
                    case HudMotif.Runes:
                        Line(v, o + new Vector2(-2f, -ih * 0.36f), o + new Vector2(1f, ih * 0.36f), 1.2f, c);
                        Line(v, o, o + new Vector2(3f, ih * 0.18f), 1.1f, c);
                        break;
                    case HudMotif.Bronze:
                        Line(v, o - Vector2.up * ih * 0.46f, o + Vector2.up * ih * 0.46f, 1.3f, c);
                        Gem(v, o + Vector2.left * 3f, Vector2.right, Vector2.up, 1.15f, 1.15f, accent);
                        break;
                    case HudMotif.Crystal:
                        Gem(v, o, Vector2.right, Vector2.up, step * 0.45f, ih * 0.42f,
                            Alpha(accent, 0.55f));
                        break;
                    case HudMotif.Fjord:
                        Line(v, o - Vector2.right * step * 0.43f, o + Vector2.up * ih * 0.2f, 1.4f,
                            Alpha(accent, 0.90f));
                        Line(v, o + Vector2.up * ih * 0.2f, o + Vector2.right * step * 0.3f, 1.4f,
                            Alpha(accent, 0.90f));
                        break;
                    // Covers Ash; Original never gets here because the method already returned.
                    default:
                        Line(v, o + new Vector2(-3f, -ih * 0.4f), o + Vector2.right * 2f, 1.7f, c);
                        Line(v, o + Vector2.right * 2f, o + new Vector2(-2f, ih * 0.4f), 1.7f, c);
                        break;
                }
            }
        }
    }

    // ---------------------------------------------------------------
    // Selection state and the theme configuration screen
    // ---------------------------------------------------------------

    internal static class HudStyleSettings
    {
        // -----------------------------------------------------------
        // Individual and whole-set widget models
        // -----------------------------------------------------------
        private static string ModelName(GaugeModel model, bool wholeSet)
        {
            // The Default model reads "My styles" in the whole-set picker and "Bars" in a
            // per-resource picker.
            return model == GaugeModel.Astrolabes ? L10n.Pick("Astrolabes", "Astrolabes")
                : model == GaugeModel.Talismans ? L10n.Pick("Talismans", "Talismans")
                : model == GaugeModel.Flasks ? L10n.Pick("Flasks", "Fioles")
                : model == GaugeModel.Midgard ? L10n.Pick("Midgard globes", "Globes de Midgard")
                : wholeSet ? L10n.Pick("My styles", "Mes styles") : L10n.Pick("Bars", "Barres");
        }
        private static string Reading(GaugeModel model)
        {
            // Flasks and Default both fall through to the liquid-level text.
            return model == GaugeModel.Astrolabes
                ? L10n.Pick("Read the colored arc clockwise around the dial.", "Lis l’arc coloré dans le sens des aiguilles d’une montre.")
                : model == GaugeModel.Talismans
                    ? L10n.Pick("Each symbol holds one fifth of the reserve.", "Chaque talisman contient un cinquième de la réserve.")
                    : model == GaugeModel.Midgard
                        ? L10n.Pick("Rage circles the life globe. The amber gauge shows stamina and the blue globe shows eitr.", "La rage entoure le globe de vie. La jauge ambrée indique l’endurance et le globe bleu indique l’eitr.")
                        : L10n.Pick("Read the liquid level from the base to the neck.", "Lis le niveau du liquide entre le fond et le col.");
        }
        private static void ModelPicker(ConfigEntry<GaugeModel> entry, bool wholeSet)
        {
            // Casts row * 2 + col, so the grid offers the first four GaugeModel values, Default to
            // Flasks, and depends on the enum order.
            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                for (int col = 0; col < 2; col++)
                {
                    GaugeModel model = (GaugeModel)(row * 2 + col);
                    // Writes the entry only when a different model is clicked, not on every frame
                    // a selected button reports true.
                    if (GUILayout.Toggle(entry.Value == model, ModelName(model, wholeSet), GUI.skin.button)
                        && entry.Value != model)
                        entry.Value = model;
                }
                GUILayout.EndHorizontal();
            }
            // Midgard globes are offered only as a whole set.
            if (wholeSet && GUILayout.Toggle(entry.Value == GaugeModel.Midgard,
                    ModelName(GaugeModel.Midgard, true), GUI.skin.button))
                entry.Value = GaugeModel.Midgard;
        }
        /// <summary>
        /// Per-resource editor: a model picker without Midgard, then motif buttons for plain bars
        /// or the reading hint for other models.
        /// </summary>
        private static void Individual(int resource)
        {
            ModelPicker(Models[resource], false);
            if (Models[resource].Value == GaugeModel.Default) Styles(Bars[resource]);
            else GUILayout.Label(Reading(Models[resource].Value));
        }
        private static void MountPicker()
        {
            // Three button rows of three, two and two mounts; Off is never offered.
            GUILayout.Label(L10n.Pick("Midgard theme", "Thème de Midgard"));
            GUILayout.BeginHorizontal();
            QuickMount(GlobeMount.Bronze, L10n.Pick("Bronze", "Bronze"));
            QuickMount(GlobeMount.Odin, L10n.Pick("Odin", "Odin"));
            QuickMount(GlobeMount.Olaf, L10n.Pick("Olaf", "Olaf"));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            QuickMount(GlobeMount.Freyja, L10n.Pick("Freyja", "Freyja"));
            QuickMount(GlobeMount.Thor, L10n.Pick("Thor", "Thor"));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            QuickMount(GlobeMount.Jormungandr, L10n.Pick("Jörmungandr", "Jörmungandr"));
            QuickMount(GlobeMount.Yggdrasil, L10n.Pick("Yggdrasil", "Yggdrasil"));
            GUILayout.EndHorizontal();
        }
        internal static string Name(HudMotif motif)
        {
            // Any motif not listed, including Original, gets the original-style label.
            return motif == HudMotif.Runes ? L10n.Pick("Runes", "Runes")
                : motif == HudMotif.Bronze ? L10n.Pick("Bronze", "Bronze")
                : motif == HudMotif.Fjord ? L10n.Pick("Fjord", "Fjord")
                : motif == HudMotif.Crystal ? L10n.Pick("Crystal", "Cristal")
                : motif == HudMotif.Ash ? L10n.Pick("Ash", "Cendres") : L10n.Pick("Original style", "Style d’origine");
        }
        // Theme picker as toggle buttons: two rows of three motifs.
        private static void Styles(ConfigEntry<HudMotif> entry)
        {
            // Casts col 0 to 5 to HudMotif, so all six motifs, Original included, appear and the
            // enum order decides their places.
            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                for (int col = row * 3; col < row * 3 + 3; col++)
                {
                    HudMotif motif = (HudMotif)col;
                    if (GUILayout.Toggle(entry.Value == motif, Name(motif), GUI.skin.button))
                        entry.Value = motif;
                }
                GUILayout.EndHorizontal();
            }
        }
        internal static string BarName(int i)
        {
            // Index follows BarIds; any index above 2 reads as Rage.
            return i == 0 ? L10n.Pick("Health", "Vie") : i == 1 ? L10n.Pick("Stamina", "Endurance") : i == 2 ? L10n.Pick("Eitr", "Eitr")
                : L10n.Pick("Rage", "Rage");
        }
        internal static void DrawMaps()
        {
            GUILayout.BeginHorizontal();
            Tab(0, L10n.Pick("Minimap", "Minicarte")); Tab(1, L10n.Pick("World map", "Grande carte"));
            GUILayout.EndHorizontal();
            // _page 1 edits the world map under LargeId, otherwise the minimap.
            bool large = _page == 1; string page = large ? LargeId : "minimap";
            // x holds the scale and y the opacity; the slider shows transparency, so 1 - y.
            Vector2 look = HudPlacement.Appearance(page);
            float scale = PlayerMapLayersUi.Slider(look.x, L10n.Pick("Map size", "Taille de la carte"), 0.5f, large ? 1f : 2.5f);
            float alpha = PlayerMapLayersUi.Slider(1f - look.y, L10n.Pick("Map transparency", "Transparence de la carte"), 0f, 1f);
            // Saves only when a slider moved; a minimap change also turns on IndependentMinimap.
            if (!Mathf.Approximately(scale, look.x) || !Mathf.Approximately(1f - alpha, look.y))
            {
                HudPlacement.SetAppearance(page, new Vector2(scale, 1f - alpha));
                if (!large) IndependentMinimap.Value = true;
            }
            DrawFrame(large ? Large : Mini);
        }
        internal static void DrawGaugeThemes()
        {
            MountPicker();
            // In the vanilla theme set only the mount buttons appear; picking one leaves vanilla
            // through QuickMount.
            if (HudThemeSet.Vanilla) return;
            GUILayout.Label(L10n.Pick("Complete gauge set", "Ensemble de jauges"));
            ModelPicker(Set, true);
            if (HudThemeSet.Interface.Value == InterfaceLook.MatchGauges)
                HudThemeSet.Linked.Value = GUILayout.Toggle(HudThemeSet.Linked.Value,
                    L10n.Pick("Match the HUD to the gauges", "Assortir le HUD aux jauges"));
            ThemedMeals.Value = GUILayout.Toggle(ThemedMeals.Value, L10n.Pick("Themed meal slots", "Repas assortis aux jauges"));
            if (ThemedMeals.Value)
            {
                HudThemeSet.Orientation(HudThemeSet.Current.VerticalMeals);
                GUILayout.Label(L10n.Pick("A gold check marks food you can eat again.", "Une coche dorée indique qu’un repas peut être renouvelé."));
            }
            HudThemeSet.Potions.Value = GUILayout.Toggle(HudThemeSet.Potions.Value, L10n.Pick("Potion display", "Bloc des potions"));
            if (HudThemeSet.Potions.Value) HudThemeSet.Orientation(HudThemeSet.VerticalPotions);
            // With a whole set chosen, the per-resource tabs are hidden and only its reading hint
            // and the warning show.
            if (Set.Value != GaugeModel.Default)
            {
                GUILayout.Label(Reading(Set.Value));
                GaugeWarning.Draw(); return;
            }
            GUILayout.BeginHorizontal();
            // _bar persists across frames as the selected resource tab.
            for (int i = 0; i < Bars.Length; i++)
                if (GUILayout.Toggle(i == _bar, BarName(i), GUI.skin.button)) _bar = i;
            GUILayout.EndHorizontal();
            Individual(_bar);
            if (GUILayout.Button(L10n.Pick("Apply a style per resource", "Appliquer un style par ressource")))
                for (int i = 0; i < Bars.Length; i++) { Models[i].Value = GaugeModel.Default; Bars[i].Value = Suggested[i]; }
            GaugeWarning.Draw();
        }
        private static void QuickMount(GlobeMount mount, string label)
        {
            // A mount counts as selected only while Midgard globes are the active whole set
            // outside vanilla.
            bool selected = !HudThemeSet.Vanilla && Set.Value == GaugeModel.Midgard && Mount.Value == mount;
            // Clicking an already selected mount does nothing, so a mount cannot be cleared here.
            if (GUILayout.Toggle(selected, label, GUI.skin.button) && !selected)
            {
                // Leaving vanilla matches the interface to the gauges, and Linked is forced on as
                // well.
                if (HudThemeSet.Vanilla) HudThemeSet.Interface.Value = InterfaceLook.MatchGauges;
                Set.Value = GaugeModel.Midgard; Mount.Value = mount; HudThemeSet.Linked.Value = true;
            }
        }
        private static void Tab(int id, string label) { if (GUILayout.Toggle(_page == id, label, GUI.skin.button)) _page = id; }
        internal static void DrawFrame(Frame frame)
        {
            GUILayout.Label(L10n.Pick("Frame style", "Style du cadre"));
            // The motif buttons are hidden unless the theme set allows individual themes, yet the
            // sliders still follow the effective theme.
            if (HudThemeSet.ShowIndividualThemes()) Styles(frame.Theme);
            // Sliders are hidden while the frame resolves to Original.
            if (frame.EffectiveTheme == HudMotif.Original) return;
            // Slider ranges repeat the AcceptableValueRange bounds bound in Frame.
            PlayerMapLayersUi.DrawScale(frame.Thickness, L10n.Pick("Border thickness", "Épaisseur du contour"), 2f, 20f, frame.Thickness.Value.ToString("0.#") + " px");
            PlayerMapLayersUi.DrawScale(frame.Opacity, L10n.Pick("Frame opacity", "Opacité du cadre"), 0f, 1f);
            PlayerMapLayersUi.DrawScale(frame.Feather, L10n.Pick("Edge softness", "Fondu des contours"), 0f, 1f);
        }
        /// <summary>
        /// Draws the editor for one HUD element id; any other id, LargeId included, draws nothing.
        /// </summary>
        internal static void DrawElement(string id)
        {
            if (id == "meals") { HudThemeSet.Orientation(HudThemeSet.Current.VerticalMeals); return; }
            if (id == "potions") { HudThemeSet.Orientation(HudThemeSet.VerticalPotions); return; }
            if (id == "midgard.health" || id == "midgard.eitr" || id == "midgard.stamina") { MountPicker(); return; }
            if (id == "minimap") { DrawFrame(Mini); return; }
            // Bar ids map to their index in BarIds, which also indexes Bars and Models.
            for (int i = 0; i < Bars.Length; i++) if (BarIds[i] == id)
                {
                    if (Set.Value != GaugeModel.Default)
                    { GUILayout.Label(ModelName(Set.Value, true));
                      // Clearing the whole set returns every resource to its own stored model and
                      // motif.
                      if (GUILayout.Button(L10n.Pick("Return to my individual styles", "Revenir à mes styles individuels"))) Set.Value = GaugeModel.Default; }
                    else Individual(i);
                    return;
                }
        }

        // ---------------------------------------------------------
        // Settings
        // ---------------------------------------------------------

        internal static readonly string[] BarIds = { "health", "stamina", "eitr", "rage" };

        // One value per vanilla resource; the set mode defines them all at once.
        internal static readonly ConfigEntry<HudMotif>[] Bars = new ConfigEntry<HudMotif>[4];
        /// <summary>
        /// Both arrays stay null until Bind fills them.
        /// </summary>
        internal static readonly ConfigEntry<GaugeModel>[] Models = new ConfigEntry<GaugeModel>[4];

        /// <summary>
        /// Parallel to BarIds: health, stamina, eitr, rage.
        /// </summary>
        internal static readonly HudMotif[] Suggested =
        {
            HudMotif.Bronze, HudMotif.Fjord, HudMotif.Crystal, HudMotif.Ash
        };

        internal static Frame Mini, Large;
        internal static ConfigEntry<bool> IndependentMinimap, ThemedMeals;
        /// <summary>
        /// Set holds a whole-set model; Default means each resource uses its own Models and Bars
        /// entries.
        /// </summary>
        internal static ConfigEntry<GaugeModel> Set; internal static ConfigEntry<GlobeMount> Mount;
        internal const string LargeId = "map.large";

        /// <summary>
        /// Four config entries for one map frame, bound under the given section.
        /// </summary>
        internal sealed class Frame
        {
            internal readonly ConfigEntry<HudMotif> Theme;
            internal readonly ConfigEntry<float> Thickness;
            internal readonly ConfigEntry<float> Opacity;
            internal readonly ConfigEntry<float> Feather;

            /// <summary>
            /// Defaults are the original style, 6 px thickness, full opacity and 0.30 softness.
            /// </summary>
            internal Frame(ConfigFile file, string section)
            {

                Theme = file.Bind(section, "Theme", HudMotif.Original,
                    L10n.Pick("Frame style", "Style du cadre"));
                Thickness = file.Bind(section, "Thickness", 6f,
                    new ConfigDescription(L10n.Pick("Border thickness", "Épaisseur du contour"), new AcceptableValueRange<float>(2f, 20f)));
                Opacity = file.Bind(section, "Opacity", 1f,
                    new ConfigDescription(L10n.Pick("Frame opacity", "Opacité du cadre"), new AcceptableValueRange<float>(0f, 1f)));
                Feather = file.Bind(section, "Feather", 0.30f,
                    new ConfigDescription(L10n.Pick("Edge softness", "Fondu des contours"), new AcceptableValueRange<float>(0f, 1f)));
            }

            /// <summary>
            /// Vanilla forces Original; a matched theme set supplies its frame motif; otherwise the
            /// frame's own Theme applies.
            /// </summary>
            internal HudMotif EffectiveTheme { get
            {
                if (HudThemeSet.Vanilla) return HudMotif.Original;
                return HudThemeSet.Matched ? HudThemeSet.Current.Frame : Theme.Value;
            } }
        }

        /// <summary>
        /// Binds every entry, and must run before any drawing code reads Mini, Large, Bars or
        /// Models.
        /// </summary>
        internal static void Bind(ConfigFile file)
        {
            Mini = new Frame(file, "Minimap frame");
            Large = new Frame(file, "World map frame");
            // Shares the "Minimap frame" section with the Mini frame's entries.
            IndependentMinimap = file.Bind("Minimap frame", "IndependentMapSizing", false,
                L10n.Pick("Keep map sizing when the layout editor is disabled.", "Conserver la taille et la transparence de la minicarte quand la disposition du HUD est désactivée."));
            Set = file.Bind("Resource bars", "GaugeSet", GaugeModel.Default,
                L10n.Pick("Complete gauge set", "Ensemble de jauges"));
            Mount = file.Bind("Resource bars", "GlobeMount", GlobeMount.Bronze, L10n.Pick("Midgard theme", "Thème de Midgard"));
            // A user who customised the globes or meals keeps their look on upgrade.
            bool layout = HudPlacement.TryGet("health", out _) || HudPlacement.Appearance("health") != Vector2.one || HudPlacement.TryGet("viking.food", out _) || HudPlacement.Appearance("viking.food") != Vector2.one;
            // Only the default depends on that layout check; a value already stored in the config
            // file is kept by Bind.
            ThemedMeals = file.Bind("Resource bars", "ThemedMeals", !layout,
                L10n.Pick("Themed meal slots", "Repas assortis aux jauges"));
            HudThemeSet.Bind(file);
            for (int i = 0; i < Bars.Length; i++)
            {
                // Keys are the bar id and the id plus "Model", e.g. "health" and "healthModel".
                Bars[i] = file.Bind("Resource bars", BarIds[i], HudMotif.Original,
                    L10n.Pick("Gauge style", "Style de jauge"));
                Models[i] = file.Bind("Resource bars", BarIds[i] + "Model", GaugeModel.Default,
                    L10n.Pick("Individual gauge model", "Modèle de la jauge"));
            }
            GaugeWarning.Bind(file);
        }
        /// <summary>
        /// IMGUI selection state for the map tab and the resource tab, kept between frames.
        /// </summary>
        private static int _page; private static int _bar;
        /// <summary>
        /// Resolves the model drawn for resource i, e.g. Set Flasks gives Flasks for every
        /// resource.
        /// </summary>
        internal static GaugeModel ModelFor(int i)
        {
            if (HudThemeSet.Vanilla) return GaugeModel.Default;
            // A per-resource Midgard value, which the pickers never offer, resolves to Default.
            return Set.Value != GaugeModel.Default ? Set.Value
                : Models[i].Value != GaugeModel.Midgard ? Models[i].Value : GaugeModel.Default;
        }

    }

    /// <summary>
    /// Styles casts 0 to 5 into this enum, so reordering changes which button picks which motif.
    /// </summary>
    internal enum HudMotif { Original, Runes, Bronze, Fjord, Crystal, Ash }

    /// <summary>
    /// ModelPicker casts 0 to 3 into this enum and adds Midgard separately, so Midgard must stay
    /// last.
    /// </summary>
    internal enum GaugeModel { Default, Astrolabes, Talismans, Flasks, Midgard }

    /// <summary>
    /// The four gods start at Freyja, 3, as HudThemeSet.Index and MidgardGraphic expect.
    /// </summary>
    internal enum GlobeMount { Off = -1, Bronze, Odin, Olaf, Freyja, Jormungandr, Yggdrasil, Thor }
}
