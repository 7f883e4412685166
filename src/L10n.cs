/*
 * Chooses the interface language and turns text keys into localized strings for that language.
 * Attach sets the language from the stored game preference, and each language-change event sets it
 * again from the game's localization. The result is held in Current, which every Current-based
 * lookup reads. English and French strings live in the in-code dictionaries, while Spanish,
 * German, Russian and both Chinese variants come from a tab-separated catalog embedded in the
 * assembly, keyed by the English text or a key name. For Chinese, TextFont finds or creates a font
 * that can draw the characters and caches it until DisposeFont.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
namespace PlayerMapLayers
{
    internal static class L10n
    {
        /// <summary>
        /// Built once when the class is first used; each row is stored whole, so cells[0] is the
        /// key and later cells hold the translations per language.
        /// </summary>
        private static readonly Dictionary<string, string[]> Catalog = LoadCatalog();
        /// <summary>
        /// Ordered to match the UiLanguage values, since Culture indexes this array by casting the
        /// enum; English maps to the invariant culture, so a new language needs an entry here at
        /// the same position.
        /// </summary>
        private static readonly CultureInfo[] Cultures =
        [
            CultureInfo.InvariantCulture,
            CultureInfo.GetCultureInfo("fr-FR"),
            CultureInfo.GetCultureInfo("es-ES"),
            CultureInfo.GetCultureInfo("de-DE"),
            CultureInfo.GetCultureInfo("ru-RU"),
            CultureInfo.GetCultureInfo("zh-CN"),
            CultureInfo.GetCultureInfo("zh-TW")
        ];
        /// <summary>
        /// One font per Chinese variant, filled lazily by TextFont; a stored null also counts as
        /// cached, so a failed search is not repeated until DisposeFont clears the map.
        /// </summary>
        private static readonly Dictionary<UiLanguage, Font> ChineseFonts = new();
        /// <summary>
        /// Only fonts created from OS fonts are kept here, so DisposeFont destroys those and leaves
        /// fonts found among already loaded resources untouched.
        /// </summary>
        private static readonly List<Font> OwnedFonts = new();

        /// <summary>
        /// Both Chinese variants share the substitute-font path in TextFont.
        /// </summary>
        internal static bool IsChinese(UiLanguage language) => language is
            UiLanguage.Chinese or UiLanguage.TraditionalChinese;
        /// <summary>
        /// Keys used by T; each value is both the English text shown and the fallback for every
        /// language whose translation is missing, and a key absent from here makes T return the key
        /// itself.
        /// </summary>
        private static readonly Dictionary<string, string> English = new()
        {
            ["title"] = "PLAYER MAP LAYERS",
            ["open_layers"] = "Navigation",
            ["refresh"] = "Refresh",
            ["close"] = "Close",
            ["apply"] = "Import selected discoveries",
            ["undo"] = "Undo last import",
            ["isolate"] = "Solo",
            ["selected"] = "Selected",
            ["already_imported"] = "Imported",
            ["revision"] = "Revision",
            ["updated"] = "Updated",
            ["identity"] = "My identity",
            ["color"] = "Color",
            ["color_sky"] = "Sky",
            ["color_orange"] = "Orange",
            ["color_green"] = "Green",
            ["color_pink"] = "Pink",
            ["color_red"] = "Red",
            ["color_blue"] = "Blue",
            ["color_yellow"] = "Yellow",
            ["color_purple"] = "Purple",
            ["color_turquoise"] = "Turquoise",
            ["color_lime"] = "Lime",
            ["color_white"] = "White",
            ["emblem"] = "Emblem",
            ["sync_profile"] = "Sync my personal exploration",
            ["shared_table"] = "Shared table exploration",
            ["exploration_tab"] = "Exploration",
            ["color_configuration"] = "Individual color configuration",
            ["enable_exploration_tint"] = "Enable player colors",
            ["exploration_tint_help"] = "One color per exclusive area; overlaps stay neutral and very light. No initials are added by default.",
            ["player_tint_opacity"] = "Player colors",
            ["table_tint_opacity"] = "Shared table",
            ["tint_saturation"] = "Color saturation",
            ["pins_tab"] = "Shared pins",
            ["shared_pins"] = "Shared-pin display",
            ["native_master_on"] = "Cartography table: ON — shared pins are allowed.",
            ["native_master_off"] = "Cartography table: OFF — native and mod shared pins are hidden.",
            ["pins_filter_help"] = "All / Players / None filters only pins synchronized through Player Map Layers. Native, BetterMap and TargetPortal pins remain owned by their original mods.",
            ["author_pin_halos"] = "Colored author halos on mod pins",
            ["pins_all"] = "All",
            ["pins_selected_players"] = "Players",
            ["pins_none"] = "None",
            ["refresh_pins"] = "Refresh pins",
            ["visible_players"] = "Visible players",
            ["legacy_table_pins"] = "Legacy cartography-table pins (owner unknown)",
            ["no_remote_pins"] = "No remote Player Map Layers pin is available.",
            ["my_shareable_pins"] = "My shareable pins",
            ["private_by_default"] = "Private by default. Only checked pins are sent to the server.",
            ["no_shareable_pins"] = "No saved personal pin can be shared.",
            ["unnamed_pin"] = "Unnamed pin",
            ["pin_icon_original"] = "Original",
            ["pin_icon_unknown"] = "Unknown",
            ["pin_icon_custom"] = "Custom icon",
            ["pin_icon_ore"] = "Pickaxe / ore",
            ["pin_icon_loot"] = "Chest / loot",
            ["pin_icon_portal"] = "Portal",
            ["pin_icon_forage"] = "Forage",
            ["pin_icon_dungeon"] = "Dungeon",
            ["pin_icon_spawner"] = "Spawner",
            ["pin_icon_vegvisir"] = "Vegvisir",
            ["pin_icon_beehive"] = "Beehive",
            ["pin_icon_tar"] = "Tar",
            ["pin_icon_sap"] = "Sap",
            ["sync_shared_pins"] = "Synchronize checked pins",
            ["pins_refreshed"] = "Shared pins refreshed.",
            ["uploading_pins"] = "Uploading explicitly shared pins...",
            ["too_many_pins"] = "Too many pins are selected for sharing.",
            ["select_layer"] = "Select at least one layer.",
            ["downloading_layers"] = "Downloading selected layers...",
            ["preview_active"] = "Temporary preview active. Your map has not been changed.",
            ["preview_failed"] = "Preview failed; the original map was preserved.",
            ["preview_cancelled"] = "Preview cancelled; original map restored.",
            ["import_applied"] = "Selected layers applied. An undo point was created.",
            ["import_no_change"] = "Nothing new was imported: these discoveries were already present. The selected view remains active.",
            ["import_failed"] = "Import incomplete. Use Undo last import.",
            ["import_undone"] = "Last import undone.",
            ["layers_refreshed"] = "Layer list refreshed.",
            ["layer_received"] = "Layer received:",
            ["layer_too_large"] = "Layer exceeds the server size limit.",
            ["uploading_layer"] = "Uploading your map layer...",
            ["network_error"] = "Network or layer data error.",
            ["server_rejected"] = "Server rejected the request",
            ["layer_not_found"] = "Layer not found.",
            ["empty"] = "No player layer has been recorded on this server yet.",
            ["multi_selection_help"] = "Check any combination; the map updates immediately. Solo replaces it with one layer. Selected: {0}.",
            ["selection_presets"] = "Quick selection",
            ["preset_personal_table"] = "Me + table",
            ["preset_all"] = "All",
            ["preset_none"] = "None",
            ["selection_saved_help"] = "This selection is saved for this world and automatically restored whenever the map opens.",
            ["permanent_import"] = "Permanent import",
            ["permanent_import_help"] = "Optional: copies the selected remote discoveries into your saved shared map. This is not required to remember or display the selected view.",
            ["normal_view"] = "Normal map restored. No layer is selected."
        };
        /// <summary>
        /// French text for the same keys as English; French is served from here rather than from
        /// the catalog, and a key with no French entry falls back to English.
        /// </summary>
        private static readonly Dictionary<string, string> French = new()
        {
            ["title"] = "COUCHES CARTOGRAPHIQUES",
            ["open_layers"] = "Navigation",
            ["refresh"] = "Actualiser",
            ["close"] = "Fermer",
            ["apply"] = "Importer les découvertes sélectionnées",
            ["undo"] = "Annuler le dernier import",
            ["isolate"] = "Isoler",
            ["selected"] = "Sélectionné",
            ["already_imported"] = "Importé",
            ["revision"] = "Révision",
            ["updated"] = "Actualisé",
            ["identity"] = "Mon identité",
            ["color"] = "Couleur",
            ["color_sky"] = "Ciel",
            ["color_orange"] = "Orange",
            ["color_green"] = "Vert",
            ["color_pink"] = "Rose",
            ["color_red"] = "Rouge",
            ["color_blue"] = "Bleu",
            ["color_yellow"] = "Jaune",
            ["color_purple"] = "Violet",
            ["color_turquoise"] = "Turquoise",
            ["color_lime"] = "Citron vert",
            ["color_white"] = "Blanc",
            ["emblem"] = "Emblème",
            ["sync_profile"] = "Synchroniser mon exploration personnelle",
            ["shared_table"] = "Exploration partagée de la table",
            ["exploration_tab"] = "Exploration",
            ["color_configuration"] = "Configuration des couleurs individuelles",
            ["enable_exploration_tint"] = "Activer les couleurs des joueurs",
            ["exploration_tint_help"] = "Une couleur par zone exclusive ; les chevauchements restent neutres et très légers. Aucune initiale n’est ajoutée par défaut.",
            ["player_tint_opacity"] = "Couleurs des joueurs",
            ["table_tint_opacity"] = "Table partagée",
            ["tint_saturation"] = "Saturation des couleurs",
            ["pins_tab"] = "Pins partagés",
            ["shared_pins"] = "Affichage des pins partagés",
            ["native_master_on"] = "Table de cartographie : ACTIVÉE — les pins partagés sont autorisés.",
            ["native_master_off"] = "Table de cartographie : DÉSACTIVÉE — les pins partagés natifs et du mod sont masqués.",
            ["pins_filter_help"] = "Tous / Joueurs / Aucun filtre uniquement les pins synchronisés par Player Map Layers. Les pins natifs, BetterMap et TargetPortal restent gérés par leur mod d’origine.",
            ["author_pin_halos"] = "Contours colorés sur les pins du mod",
            ["pins_all"] = "Tous",
            ["pins_selected_players"] = "Joueurs",
            ["pins_none"] = "Aucun",
            ["refresh_pins"] = "Actualiser les pins",
            ["visible_players"] = "Joueurs visibles",
            ["legacy_table_pins"] = "Pins hérités de la table (propriétaire inconnu)",
            ["no_remote_pins"] = "Aucun pin distant Player Map Layers n’est disponible.",
            ["my_shareable_pins"] = "Mes pins partageables",
            ["private_by_default"] = "Privés par défaut. Seuls les pins cochés sont envoyés au serveur.",
            ["no_shareable_pins"] = "Aucun pin personnel enregistré n’est partageable.",
            ["unnamed_pin"] = "Pin sans nom",
            ["pin_icon_original"] = "Original",
            ["pin_icon_unknown"] = "Inconnu",
            ["pin_icon_custom"] = "Icône personnalisée",
            ["pin_icon_ore"] = "Pioche / minerai",
            ["pin_icon_loot"] = "Coffre / butin",
            ["pin_icon_portal"] = "Portail",
            ["pin_icon_forage"] = "Cueillette",
            ["pin_icon_dungeon"] = "Donjon",
            ["pin_icon_spawner"] = "Générateur",
            ["pin_icon_vegvisir"] = "Vegvisir",
            ["pin_icon_beehive"] = "Ruche",
            ["pin_icon_tar"] = "Goudron",
            ["pin_icon_sap"] = "Sève",
            ["sync_shared_pins"] = "Synchroniser les pins cochés",
            ["pins_refreshed"] = "Pins partagés actualisés.",
            ["uploading_pins"] = "Envoi des pins explicitement partagés...",
            ["too_many_pins"] = "Trop de pins sont sélectionnés pour le partage.",
            ["select_layer"] = "Sélectionne au moins une couche.",
            ["downloading_layers"] = "Téléchargement des couches sélectionnées...",
            ["preview_active"] = "Aperçu temporaire actif. Ta carte n’a pas été modifiée.",
            ["preview_failed"] = "Échec de l’aperçu ; la carte originale est conservée.",
            ["preview_cancelled"] = "Aperçu annulé ; carte originale restaurée.",
            ["import_applied"] = "Couches appliquées. Un point d’annulation a été créé.",
            ["import_no_change"] = "Aucune nouvelle découverte à importer : ces zones étaient déjà présentes. La vue sélectionnée reste active.",
            ["import_failed"] = "Import incomplet. Utilise Annuler le dernier import.",
            ["import_undone"] = "Dernier import annulé.",
            ["layers_refreshed"] = "Liste des couches actualisée.",
            ["layer_received"] = "Couche reçue :",
            ["layer_too_large"] = "La couche dépasse la limite du serveur.",
            ["uploading_layer"] = "Envoi de ta couche cartographique...",
            ["network_error"] = "Erreur réseau ou données cartographiques invalides.",
            ["server_rejected"] = "Le serveur a refusé la requête",
            ["layer_not_found"] = "Calque introuvable.",
            ["empty"] = "Aucune couche de joueur n’a encore été enregistrée sur ce serveur.",
            ["multi_selection_help"] = "Coche la combinaison voulue : la carte s’actualise immédiatement. Isoler la remplace par une seule couche. Sélection : {0}.",
            ["selection_presets"] = "Sélection rapide",
            ["preset_personal_table"] = "Moi + table",
            ["preset_all"] = "Tout",
            ["preset_none"] = "Aucun",
            ["selection_saved_help"] = "Cette sélection est mémorisée pour ce monde et réaffichée automatiquement à chaque ouverture de la carte.",
            ["permanent_import"] = "Import permanent",
            ["permanent_import_help"] = "Optionnel : copie définitivement les découvertes distantes sélectionnées dans la partie partagée de ta carte. Ce n’est pas nécessaire pour mémoriser ou afficher la vue choisie.",
            ["normal_view"] = "Carte normale restaurée. Aucune couche n’est sélectionnée."
        };
        /// <summary>
        /// French names for emblems, looked up case-insensitively so "wolf" and "Wolf" give the
        /// same result; other languages go through the catalog with the English name as key.
        /// </summary>
        private static readonly Dictionary<string, string> EmblemsFrench = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Compass"] = "Boussole",
            ["Raven"] = "Corbeau",
            ["Wolf"] = "Loup",
            ["Bear"] = "Ours",
            ["Hammer"] = "Marteau",
            ["Axe"] = "Hache",
            ["Shield"] = "Bouclier",
            ["Rune"] = "Rune",
            ["Tree"] = "Arbre",
            ["Mountain"] = "Montagne",
            ["Wave"] = "Vague",
            ["Star"] = "Étoile",
            ["Skull"] = "Crâne",
            ["Ship"] = "Navire",
            ["Flame"] = "Flamme"
        };

        /// <summary>
        /// Starts as English so lookups made before Attach still return English text.
        /// </summary>
        internal static UiLanguage Current { get; private set; } = UiLanguage.English;

        /// <summary>
        /// Must run before text is needed so Current matches the player's saved language even
        /// before the game raises any change event; pair it with Detach, since the static handler
        /// otherwise stays subscribed.
        /// </summary>
        internal static void Attach()
        {
            // Falls back to "English" when no preference is stored, which Resolve maps to
            // UiLanguage.English.
            Current = Resolve(PlatformPrefs.GetString("language", "English"));
            // Later language switches arrive through Refresh.
            Localization.OnLanguageChange += Refresh;
        }

        /// <summary>
        /// Handler for the game's language-change event: re-resolves Current from the game's
        /// selected language, then refreshes the pause-menu label so it shows text in the new
        /// language.
        /// </summary>
        internal static void Refresh()
        {
            Current = Resolve(Localization.instance.GetSelectedLanguage());
            HudPauseMenu.RefreshLabel();
        }

        /// <summary>
        /// Removes the handler added in Attach; calling it again is harmless because removing a
        /// delegate that is not subscribed does nothing.
        /// </summary>
        internal static void Detach() => Localization.OnLanguageChange -= Refresh;

        /// <summary>
        /// Maps a language name or code, in English, native script or locale form, to a UiLanguage;
        /// null, empty or unrecognized input yields English.
        /// </summary>
        internal static UiLanguage Resolve(string? name)
        {
            if (string.IsNullOrEmpty(name)) return UiLanguage.English;
            // Lowercases and splits on hyphens, underscores, spaces and parentheses, so "zh-TW",
            // "zh_TW" and "Chinese (Traditional)" all become word lists; "Chinese (Traditional)"
            // becomes ["chinese", "traditional"].
            var parts = name.Trim().ToLowerInvariant().Split(['-', '_', ' ', '(', ')'], StringSplitOptions.RemoveEmptyEntries);
            // A name made only of separators, such as "--", leaves no parts.
            if (parts.Length == 0) return UiLanguage.English;
            var family = parts[0];
            // The first word normally decides the family, except that "traditional" or
            // "simplified" may come first, as in "Traditional Chinese".
            if (family == "traditional" && parts.Contains("chinese")) return UiLanguage.TraditionalChinese;
            if (family == "simplified" && parts.Contains("chinese")) return UiLanguage.Chinese;
            // A bare "zh" or "chinese" with no script or region word falls through to Simplified.
            if (family is "zh" or "chinese")
            {
                // Checked before the traditional markers, so "zh-Hans-HK" resolves to Simplified.
                if (parts.Contains("hans") || parts.Contains("simplified")) return UiLanguage.Chinese;
                // "zh-TW" splits into ["zh", "tw"] and matches here, giving TraditionalChinese.
                if (parts.Contains("hant") || parts.Contains("trad") || parts.Contains("traditional") || parts.Contains("tw") || parts.Contains("hk") || parts.Contains("mo")) return UiLanguage.TraditionalChinese;
                return UiLanguage.Chinese;
            }
            // Only the first word is matched, so "french_canada" still resolves to French, while
            // an unlisted language such as "italian" gives English.
            return family switch
            {
                "french" or "fr" or "français" => UiLanguage.French,
                "es" or "spanish" or "español" => UiLanguage.Spanish,
                "german" or "de" or "deutsch" => UiLanguage.German,
                "ru" or "russian" or "русский" => UiLanguage.Russian,
                "中文" or "schinese" or "简体中文" or "簡體中文" => UiLanguage.Chinese,
                "tchinese" or "繁體中文" or "繁体中文" => UiLanguage.TraditionalChinese,
                _ => UiLanguage.English
            };
        }

        /// <summary>
        /// Blank lines and lines starting with # are skipped, and a line with no tab is ignored.
        /// Keys compare ordinally, and a repeated key makes Add throw, which fails the static
        /// initialization of the whole class.
        /// </summary>
        private static Dictionary<string, string[]> LoadCatalog()
        {
            var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
            // The resource must be embedded under exactly this manifest name.
            using var stream = typeof(L10n).Assembly.GetManifestResourceStream("PlayerMapLayers.localization.tsv")!;
            using var reader = new StreamReader(stream);
            for (string? line; (line = reader.ReadLine()) is not null;)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var cells = line.Split('\t');
                // The whole split row is kept so column positions line up with the index
                // arithmetic in Translate.
                if (cells.Length > 1) result.Add(cells[0], cells);
            }
            return result;
        }

        /// <summary>
        /// Relies on Cultures keeping enum order; a value outside the array throws.
        /// </summary>
        internal static CultureInfo Culture(UiLanguage language) => Cultures[(int)language];
        /// <summary>
        /// Looked up under the catalog key metre_unit; English and French both show "m".
        /// </summary>
        internal static string Unit(UiLanguage language) => Translate(language, "metre_unit", "m", "m");
        /// <summary>
        /// The English text itself serves as the catalog key.
        /// </summary>
        internal static string Pick(UiLanguage language, string english, string french) => Translate(language, english, english, french);

        /// <summary>
        /// French uses the given French text; every other non-English language reads the catalog
        /// row for key, falling back to english when the row or its cell is missing or blank.
        /// Columns are the enum value minus one: Spanish (2) reads cells[1], German (3) cells[2],
        /// up to TraditionalChinese (6) cells[5]. The index &gt; 0 test keeps cells[0], the key,
        /// from ever being returned.
        /// </summary>
        internal static string Translate(UiLanguage language, string key, string english, string french)
        {
            // An empty French string means no French text, so English is shown.
            if (language == UiLanguage.French) return string.IsNullOrEmpty(french) ? english : french;
            if (language == UiLanguage.English || !Catalog.TryGetValue(key, out var cells)) return english;
            var index = (int)language - 1;
            return index > 0 && index < cells.Length && !string.IsNullOrWhiteSpace(cells[index]) ? cells[index] : english;
        }

        /// <summary>
        /// Returns null for non-Chinese languages, leaving callers on their usual font. For Chinese
        /// it prefers an already loaded font that has every character of a sample, otherwise builds
        /// one from installed OS fonts.
        /// </summary>
        internal static Font? TextFont
        {
            get
            {
                if (!IsChinese(Current)) return null;
                if (ChineseFonts.TryGetValue(Current, out var cached)) return cached;
                var traditional = Current == UiLanguage.TraditionalChinese;
                var sample = traditional ? "銅礦備選圖" : "铜矿备选图";
                // Scans every loaded Font; the Unity truth test skips destroyed ones, and every
                // sample character must be present, so a font covering only Latin text is
                // rejected.
                var available = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(candidate =>
                    candidate && sample.All(candidate.HasCharacter));
                if (!available)
                {
                    // Unity tries the listed family names in turn at size 16, with a separate list
                    // for each script.
                    available = Font.CreateDynamicFontFromOSFont(traditional ?
                        new[] { "Microsoft JhengHei", "Noto Sans CJK TC", "PingFang TC",
                                "Noto Sans TC", "MingLiU", "Microsoft YaHei", "Arial Unicode MS" } :
                        new[] { "Microsoft YaHei", "DengXian", "PingFang SC", "Noto Sans CJK SC",
                                "Noto Sans SC", "WenQuanYi Zen Hei", "SimSun", "Arial Unicode MS" }, 16);
                    // Only fonts created here are recorded for later destruction.
                    if (available) OwnedFonts.Add(available!);
                }
                // Caches the result, null included, under the current variant, so switching
                // between the two Chinese variants keeps a font for each.
                ChineseFonts[Current] = available!;
                return available;
            }
        }

        /// <summary>
        /// Destroys the fonts this class created and empties both caches, so the next TextFont read
        /// searches again.
        /// </summary>
        internal static void DisposeFont()
        {
            foreach (var font in OwnedFonts) if (font) UnityEngine.Object.Destroy(font);
            OwnedFonts.Clear();
            ChineseFonts.Clear();
        }

        /// <summary>
        /// Resolves a UI key for Current: unknown keys come back unchanged, French uses the French
        /// dictionary, and other languages use the catalog row with the same key. For example,
        /// T("close") gives "Fermer" in French, and in German gives the catalog's German cell, or
        /// "Close" if that cell is blank.
        /// </summary>
        internal static string T(string key) => English.TryGetValue(key, out var english)
            ? Translate(Current, key, english, French.TryGetValue(key, out var french) ? french : "") : key;

        /// <summary>
        /// Uses the emblem name as its own catalog key; null gives an empty string, and a name with
        /// no French entry shows in English under French.
        /// </summary>
        internal static string Emblem(string? canonicalName) => canonicalName is null
            ? "" : Pick(canonicalName, EmblemsFrench.TryGetValue(canonicalName, out var french) ? french : "");

        /// <summary>
        /// Shortcut for the Current language; the English text doubles as the catalog key, so
        /// callers pass display text rather than a key name.
        /// </summary>
        internal static string Pick(string english, string french) => Translate(Current, english, english, french);
    }

    /// <summary>
    /// The values index L10n.Cultures and, after French, the catalog columns.
    /// </summary>
    internal enum UiLanguage { English, French, Spanish, German, Russian, Chinese, TraditionalChinese }
}
