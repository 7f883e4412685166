/*
 * Collects the game's HUD elements into a list of editable HudPart entries and pushes the user's
 * saved appearance and positions onto them. Discover rebuilds the list only when one of the
 * watched singletons, the HUD root's child count or either overlay transform changes, and it
 * restores the old parts before dropping them. Apply then works from that list, and Restore hands
 * every part back. The boss health bar is kept as a template entry that is never positioned
 * itself. Apply instead finds the template's live clones under the enemy HUD root and tracks them
 * separately in _bosses.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers
{
    internal sealed class NativeHudLayout
    {
        private Hud _hud;
        private Minimap _map;
        private EnemyHud _enemy;
        private InventoryGui _inventory;
        private MessageHud _messages;
        private Chat _chat;
        /// <summary>
        /// HUD root child count at the last Discover; a change triggers a rebuild, so newly added
        /// root children reach the extra scan at the end of Discover.
        /// </summary>
        private int _children;
        private Transform _viking;
        private Transform _midgard;
        /// <summary>
        /// Template entry for the boss bar, or null when the enemy HUD is missing or Add rejected
        /// it.
        /// </summary>
        private HudPart _bossTemplate;
        internal readonly List<HudPart> Parts = new List<HudPart>();
        private readonly List<HudPart> _bosses = new List<HudPart>();
        /// <summary>
        /// Every transform already claimed, whether registered or deliberately kept out of the
        /// list; Add and the final root scan both skip anything in here, so earlier registrations
        /// win.
        /// </summary>
        private readonly HashSet<Transform> _known = new HashSet<Transform>();

        /// <summary>
        /// Rectangle the editor shows for a part. For the boss template it prefers the first live,
        /// active clone. With none on screen, it scales the template's own screen rect by the x
        /// component of the boss appearance: a 200×40 rect with factor 1.5 becomes 300×60. Only the
        /// size is set, so the rect grows from its minimum corner.
        /// </summary>
        internal Rect EditorBounds(HudPart part)
        {
            if (part != _bossTemplate) return part.VisualRect();
            foreach (var boss in _bosses)
                if (boss.Target && boss.Target.gameObject.activeInHierarchy) return boss.ScreenRect();
            var bounds = part.ScreenRect();
            bounds.size *= HudPlacement.Appearance("boss").x;
            return bounds;
        }

        internal void Discover()
        {
            Hud hud = Hud.instance;
            int children = hud && hud.m_rootObject ? hud.m_rootObject.transform.childCount : 0;
            Transform viking = hud && hud.m_rootObject ?
                hud.m_rootObject.transform.Find("ValheimHUD") : null;
            Transform midgard = hud && hud.m_rootObject ?
                hud.m_rootObject.transform.Find("PML Midgard") : null;
            // Early return keeps repeated calls cheap: nothing is rebuilt while every tracked
            // reference and the child count match the cached ones.
            if (_hud == hud && _children == children && _map == Minimap.instance &&
                _enemy == EnemyHud.instance && _inventory == InventoryGui.instance &&
                _messages == MessageHud.instance && _chat == Chat.instance &&
                viking == _viking && midgard == _midgard) return;
            // Old parts are restored before the lists are cleared, because once dropped they can
            // no longer be reset.
            Restore();
            Parts.Clear();
            _bosses.Clear();
            _known.Clear();
            _bossTemplate = null;
            _hud = hud;
            _map = Minimap.instance;
            _enemy = EnemyHud.instance;
            _inventory = InventoryGui.instance;
            _chat = Chat.instance;
            _messages = MessageHud.instance;
            _children = children;
            _viking = viking;
            _midgard = midgard;
            // The references are cached even when the HUD is gone, so the check above stays quiet
            // until something changes again.
            if (!hud || !hud.m_rootObject) return;
            Transform root = hud.m_rootObject.transform;
            // At looks a path up under the HUD root and Viking under the ValheimHUD child; a path
            // that is not found gives null, which Add rejects.
            void At(string id, string en, string fr, string path) =>
                Add(id, en, fr, root.Find(path));
            void Viking(string id, string en, string fr, string path) =>
                Add("viking." + id, en, fr, viking.Find(path));

            // Registration order matters because Add refuses a transform or id seen before, so the
            // first call for a panel fixes its id and labels.
            Transform meals = root.Find("PML Meals");
            if (meals) Add("meals", "Meals", "Repas", meals);
            At("potions", "Potions", "Potions", "PML Potions");
            // With PML Midgard present, the vanilla health panel is listed (as food) only when no
            // meals panel exists. Otherwise it joins the vanilla stamina, eitr and adrenaline
            // roots in _known, so neither later Add calls nor the final scan list them.
            if (midgard)
            {
                if (!meals) Add("health", "Food", "Nourriture",
                    hud.m_healthPanel);
                else _known.Add(hud.m_healthPanel);
                At("midgard.health", "Life globe and rage", "Globe de vie et rage", "PML Midgard/Life");
                At("midgard.eitr", "Eitr globe", "Globe d’eitr", "PML Midgard/Eitr");
                At("midgard.stamina", "Stamina", "Endurance", "PML Midgard/Stamina");
                _known.Add(hud.m_staminaBar2Root);
                _known.Add(hud.m_eitrBarRoot);
                _known.Add(hud.m_adrenalineBarRoot);
            }
            else
            {
                if (meals) Add("health", "Health", "Vie", hud.m_healthPanel);
                else Add("health", "Health and food", "Vie et nourriture", hud.m_healthPanel);
                Add("stamina", "Stamina", "Endurance", hud.m_staminaBar2Root);
                Add("eitr", "Eitr", "Eitr", hud.m_eitrBarRoot);
                Add("rage", "Rage / adrenaline", "Rage / adrénaline", hud.m_adrenalineBarRoot);
            }
            At("hotbar", "Inventory hotbar", "Barre de raccourcis", "HotKeyBar");
            if (_map && _map.m_smallRoot)
                Add("minimap", "Minimap", "Minicarte", _map.m_smallRoot.transform);
            Add("power", "Guardian power", "Pouvoir de boss", hud.m_gpRoot);
            // Apply uses this reference both to skip the template and to recognise its clones by
            // name.
            if (_enemy && _enemy.m_baseHudBoss)
                _bossTemplate = Add("boss", "Boss health", "Vie du boss",
                    _enemy.m_baseHudBoss.transform);
            Add("effects", "Status effects", "Effets actifs", hud.m_statusEffectListRoot);
            At("stagger", "Stagger", "Déséquilibre", "staggerpanel/staggerbar");
            At("reticle", "Crosshair", "Réticule", "crosshair");
            At("mount", "Mount", "Monture", "MountHud/MountPanel");
            At("wind", "Wind indicator", "Direction du vent", "ShipHud/WindIndicator");
            At("rudder", "Ship controls", "Gouvernail", "ShipHud/Controls");
            At("sail", "Sail indicator", "Voilure", "ShipHud/PowerIcon");
            At("raid", "Raid event", "Événement de raid", "EventBar");
            At("action", "Action progress", "Action en cours", "action_progress");
            At("keys", "Control hints", "Aide aux commandes", "KeyHints");
            At("tip", "Inventory hint", "Aide inventaire", "Inventory tip");
            At("build", "Build menu", "Menu de construction", "BuildUIV2/bar");
            At("piece", "Selected building piece", "Pièce de construction", "BuildHud/SelectedInfo");
            At("author", "Builder", "Constructeur", "BuildHud/IngameGui_HUD_HoveredPieceAuthor");
            At("save", "Save icon", "Sauvegarde", "SaveIcon");
            At("connection", "Connection icon", "Connexion", "BadConnectionIcon");
            if (_inventory)
            {
                Add("inventory", "Inventory", "Inventaire", _inventory.m_player);
                Add("info", "Inventory info", "Infos inventaire", _inventory.m_info);
                Add("craft", "Crafting", "Fabrication", _inventory.m_crafting);
                Add("container", "Container", "Coffre", _inventory.m_container);
            }
            if (_messages)
            {
                if (_messages.m_messageCenterText)
                    Add("message", "Center message", "Message central",
                        _messages.m_messageCenterText.transform);
                // The notice entry targets the message text's parent rather than the text itself.
                if (_messages.m_messageText)
                    Add("notice", "Notifications", "Notifications",
                        _messages.m_messageText.transform.parent);
            }
            if (_chat && _chat.m_chatWindow)
            {
                // Chat uses its "root" child when present and passes "bkg" as separate bounds; the
                // as cast gives null bounds if bkg is missing.
                Transform windowRoot = _chat.m_chatWindow.transform.Find("root");
                if (!windowRoot) windowRoot = _chat.m_chatWindow.transform;
                Add("chat", "Chat", "Discussion", windowRoot, windowRoot.Find("bkg") as RectTransform);
            }
            if (viking)
            {
                Viking("medallion", "Medallion", "Médaillon", "Medalhao");
                Viking("bars", "Bars and portrait", "Barres et portrait", "Barras");
                Viking("health", "Health", "Vie", "Barras/Barra_health");
                Viking("stamina", "Stamina", "Endurance", "Barras/Barra_stamina");
                Viking("eitr", "Eitr", "Eitr", "Barras/BarraEitr");
                // Food and guardian power sit under Medalhao when that child exists and under
                // Barras otherwise.
                string ornaments = viking.Find("Medalhao") ? "Medalhao/" : "Barras/";
                Viking("food", "Food", "Nourriture", ornaments + "Comidas");
                Viking("power", "Guardian power", "Pouvoir de boss", ornaments + "PoderGuardiao");
                Viking("minimap", "Round minimap", "Minicarte ronde", "GrupoMinimapa");
                Viking("hotbar", "Wooden hotbar", "Barre de raccourcis", "Hotbar");
                Viking("effects", "Status effects", "Effets actifs", "Efeitos");
                Viking("mount", "Mount", "Monture", "Montaria");
                Viking("action", "Action", "Action", "BarraAcao");
            }
            // Any unclaimed root child with point anchors and a rect of at least 5×5 is offered as
            // an extra part. Its name is URI-escaped into the id, so "My Panel" becomes
            // "extra.My%20Panel", while the raw name serves as both labels.
            foreach (Transform child in root)
                if (child is RectTransform p && !_known.Contains(child) &&
                    p.anchorMin == p.anchorMax && p.rect.width >= 5f &&
                    p.rect.height >= 5f)
                    Add("extra." + Uri.EscapeDataString(child.name),
                        child.name, child.name, p);
        }

        /// <summary>
        /// Returns null when the transform is not a RectTransform (null included), is already
        /// claimed, or the id is taken. The _known insertion runs before the id check, so a
        /// transform rejected for a duplicate id still stays claimed.
        /// </summary>
        private HudPart Add(string id, string en, string fr,
            Transform transform, RectTransform bounds = null)
        {
            if (!(transform is RectTransform p) || !_known.Add(transform) ||
                Parts.Exists(x => x.Id == id)) return null;
            HudPart part = new HudPart(id, en, fr, p, bounds);
            Parts.Add(part);
            return part;
        }

        internal void Apply()
        {
            // Nothing is touched while the HUD is absent, hidden or hidden by the user.
            if (!_hud || !_hud.IsVisible() || Hud.IsUserHidden()) return;
            foreach (HudPart part in Parts)
                if (part != _bossTemplate && part.Target)
                {
                    // The minimap gets positions only. Parts flagged as stamina bars receive the
                    // editor's stamina width as a width factor; all other parts receive 1.
                    if (part.Id != "minimap")
                        part.ApplyAppearance(HudPlacement.Appearance(part.Id),
                            HudPlacement.Stamina(part.Id) ? HudLayoutEditor.StaminaWidth : 1f);
                    // Parts without a saved position go through RestorePosition on every pass.
                    if (HudLayoutEditor.PositionFor(part.Id, out Vector2 position))
                        part.Apply(position);
                    else part.RestorePosition();
                }
            if (_bossTemplate == null || !_enemy || !_enemy.m_hudRoot) return;
            bool custom = HudLayoutEditor.PositionFor("boss", out Vector2 bossPosition);
            Vector2 appearance = HudPlacement.Appearance("boss");
            // With neither a custom position nor a non-default appearance, tracked clones are
            // restored and forgotten.
            if (!custom && appearance == Vector2.one)
            {
                foreach (HudPart part in _bosses) part.Restore();
                _bosses.Clear();
                return;
            }
            // Entries whose bar has been destroyed are dropped before rescanning.
            _bosses.RemoveAll(p => !p.Target);
            Transform parent = _enemy.m_hudRoot.transform;
            // Boss bars are found as active siblings named after the template plus Unity's
            // "(Clone)" suffix. Each one is wrapped once and then reused from _bosses on later
            // passes.
            for (int i = 0; i < parent.childCount; i++)
                if (parent.GetChild(i) is RectTransform bar &&
                    bar != _bossTemplate.Target && bar &&
                    bar.gameObject.activeSelf &&
                    bar.name == _bossTemplate.Target.name + "(Clone)")
                {
                    HudPart part = null;
                    foreach (HudPart candidate in _bosses)
                        if (candidate.Target == bar) { part = candidate; break; }
                    if (part == null)
                    {
                        part = new HudPart("boss", "Boss health", "Vie du boss", bar);
                        _bosses.Add(part);
                    }
                    part.ApplyAppearance(appearance, 1f);
                    if (custom) part.Apply(bossPosition);
                    else part.RestorePosition();
                }
        }

        /// <summary>
        /// Discover calls this before discarding its lists, so wrapped boss clones are restored
        /// along with registered parts.
        /// </summary>
        internal void Restore()
        {
            foreach (HudPart part in Parts) part.Restore();
            foreach (HudPart part in _bosses) part.Restore();
        }
    }
}
