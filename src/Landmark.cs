/*
 * Defines the custom map pin kinds, each with a numeric pin type, an art key and English and
 * French label and hint text resolved through L10n. They are arranged into headed groups for
 * display. All flattens the groups in order, and SavedTypes appends one extra type that reuses the
 * fishing entry, so pins stored with that type are still recognized. Landmarks registers every
 * SavedTypes entry with the minimap.
 */
using System.Linq;
namespace PlayerMapLayers
{
    /// <summary>
    /// Ids are cast straight to Minimap.PinType, so each must be unique and unused by the game's
    /// own types; Landmarks warns when one is already taken.
    /// </summary>
    internal sealed class Landmark
    {
        internal readonly Minimap.PinType Type;
        /// <summary>
        /// Key passed to NavigationArt.Icon to pick the sprite.
        /// </summary>
        internal readonly string Art;
        internal readonly string English;
        internal readonly string French;
        private readonly string _englishHint;
        private readonly string _frenchHint;
        private Landmark(int id, string art, string english, string french, string englishHint, string frenchHint)
        {
            Type = (Minimap.PinType)id; Art = art; English = english; French = french;
            _englishHint = englishHint; _frenchHint = frenchHint;
        }
        /// <summary>
        /// The English text is also the catalog key, so editing it changes which translations are
        /// found.
        /// </summary>
        internal string Label => L10n.Pick(English, French);
        internal string Hint => L10n.Pick(_englishHint, _frenchHint);

        /// <summary>
        /// Declared before LegacyAnchorage and Groups because static field initializers run in
        /// textual order; placed after them, its fields would still be null when they are copied.
        /// </summary>
        private static readonly Landmark Fishing = new(
            4734, "fishing", "Fishing spot", "Pêche", "A stretch of water where you found fish.", "Un coin où tu as repéré du poisson.");
        /// <summary>
        /// Shares Fishing's art and text under id 4720 but sits outside Groups, so it is in
        /// SavedTypes and not in All; ToggleFilter keeps its visibility in step with Fishing.
        /// </summary>
        internal static readonly Landmark LegacyAnchorage = new(
            4720, Fishing.Art, Fishing.English, Fishing.French, Fishing._englishHint, Fishing._frenchHint);

        /// <summary>
        /// Four headings holding 8, 7, 5 and 6 entries; the 26 ids cover 4721 to 4746 with none
        /// repeated.
        /// </summary>
        internal static readonly LandmarkGroup[] Groups =
        [
            new("Sites", "Lieux",
                new(4726, "base", "Base", "Base", "Your longhouse, outpost or camp.", "Ta maison longue, un avant-poste ou un campement."),
                new(4721, "portal", "Portal", "Portail", "An active portal or a site for a new one.", "Un portail actif ou un emplacement pour en construire un."),
                Fishing,
                new(4727, "citadel", "Citadel", "Citadelle", "A Charred Fortress in the Ashlands.", "Une forteresse calcinée des Ashlands."),
                new(4728, "cave", "Cave", "Grotte", "A cave entrance, such as a frost cave.", "Une entrée de grotte, par exemple une grotte de givre."),
                new(4723, "dungeon", "Dungeon", "Donjon", "A burial chamber or another dungeon entrance.", "Une chambre funéraire ou l'entrée d'un autre donjon."),
                new(4739, "crypt", "Crypts", "Cryptes", "The entrance to a sunken crypt in the Swamp.", "L'entrée d'une crypte engloutie dans les Marais."),
                new(4742, "infested_mine", "Infested mine", "Mine infestée", "An entrance to an infested mine in the Mistlands.", "Une entrée de mine infestée dans les Terres embrumées.")),
            new("Resources", "Ressources",
                new(4722, "ore", "Ore", "Minerais", "A mineral deposit to come back and mine.", "Un gisement à retrouver pour le miner."),
                new(4730, "mushrooms", "Mushrooms", "Champignons", "A patch of mushrooms worth revisiting.", "Un coin à champignons où revenir cueillir."),
                new(4731, "produce", "Fruit & veg", "Fruits/légumes", "A source of fruit or vegetables.", "Un endroit où trouver des fruits ou des légumes."),
                new(4735, "berries", "Berries", "Baies", "Bushes to revisit for another berry harvest.", "Des buissons où revenir cueillir des baies."),
                new(4732, "forage", "Harvestable", "Récoltable", "Other gathering spots, such as thistles or dandelions.", "D'autres coins de cueillette, comme les chardons ou les pissenlits."),
                new(4733, "tar", "Tar", "Goudron", "A tar pit in the Plains.", "Une fosse à goudron dans les Plaines."),
                new(4741, "geyser", "Geyser", "Geyser", "A flame geyser where Surtlings emerge.", "Un geyser de flammes où apparaissent les Surtlings.")),
            new("Farm", "Ferme",
                new(4736, "farming", "Farming", "Agriculture", "Cultivated fields and seed plots.", "Des champs cultivés ou des parcelles de semis."),
                new(4737, "pen", "Animal pen", "Enclos", "A fenced area for your animals.", "Un enclos où tu gardes tes animaux."),
                new(4738, "chickens", "Chickens", "Poules", "A chicken coop or an egg collection point.", "Un poulailler ou un lieu de collecte des œufs."),
                new(4743, "beehive", "Beehive", "Ruche", "A wild hive or a place to collect honey.", "Une ruche sauvage ou un lieu de récolte du miel."),
                new(4744, "windmill", "Windmill", "Moulin", "A mill for grinding barley.", "Un moulin où moudre ton orge.")),
            new("Expedition", "Expédition",
                new(4729, "animal", "Animal", "Animal", "Where you saw a wild creature you want to tame.", "L'endroit où tu as repéré une créature sauvage à apprivoiser."),
                new(4740, "troll_golem", "Troll/Golem", "Troll/Golem", "A place where you spotted a troll or a stone golem.", "Un endroit où tu as croisé un troll ou un golem de pierre."),
                new(4724, "rally", "Rally point", "Ralliement", "A meeting point for your crew.", "Un point de rendez-vous pour ton équipage."),
                new(4725, "danger", "Danger", "Danger", "A threat or a dangerous crossing.", "Une menace ou un passage dangereux."),
                new(4745, "shipwreck", "Shipwreck", "Épave", "The remains of a ship worth searching.", "Les restes d’un navire à fouiller."),
                new(4746, "enemy_camp", "Enemy camp", "Camp ennemi", "A hostile settlement to scout or raid.", "Un camp hostile à reconnaître ou à attaquer."))
        ];
        /// <summary>
        /// Flattened in group order, Sites first.
        /// </summary>
        internal static readonly Landmark[] All = Groups.SelectMany(group => group.Items).ToArray();
        /// <summary>
        /// 27 types: All plus the legacy one. The highest id, 4746, makes Landmarks.Register size
        /// the visibility array to 4747.
        /// </summary>
        internal static readonly Landmark[] SavedTypes = [.. All, LegacyAnchorage];
    }

    /// <summary>
    /// Heading for a set of landmarks; Label follows the current language the same way
    /// Landmark.Label does.
    /// </summary>
    internal sealed class LandmarkGroup(string english, string french, params Landmark[] items)
    {
        internal readonly string English = english;
        internal readonly string French = french;
        internal readonly Landmark[] Items = items;
        internal string Label => L10n.Pick(English, French);
    }
}
