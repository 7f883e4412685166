/*
 * Drives a scripted game session and checks how the restyled HUD looks and behaves: gauge models
 * and motifs, the framed and feathered small map, window palettes, low-reserve halos, combat
 * fading, eitr visibility, meal slots and potions. Each fact creates a Game, changes settings
 * either directly or by clicking through the HUD layout editor, and advances frames so the HUD can
 * rebuild. It then inspects components found by path under the HUD root. The static helpers read
 * Hud.instance and Minimap.instance, so they only work while a Game is alive. Most facts end by
 * requiring Engine.Errors to be empty.
 */
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PlayerMapLayers.Tests {
    public class HudLookTests {
        static global::Hud GameHud => global::Hud.instance;
        static Transform Root => GameHud.m_rootObject.transform;
        /// <summary>
        /// Returns null instead of throwing when the path is missing, so
        /// Assert.False(At&lt;...&gt;(...)) can check that a styled object was torn down; the
        /// Transform test relies on Unity's bool conversion, which also treats destroyed objects as
        /// missing.
        /// </summary>
        static T At<T>(string path) where T : Component { var t = Root.Find(path); return t ? t.GetComponent<T>() : null; }
        /// <summary>
        /// A panel without a CanvasGroup counts as fully opaque, so a panel whose group was removed
        /// still reads 1.
        /// </summary>
        static float Alpha(Transform t) { var g = t.GetComponent<CanvasGroup>(); return g ? g.alpha : 1f; }
        /// <summary>
        /// Checks the mesh the graphic actually emitted, not a colour property: true only if the
        /// graphic is active and enabled and at least one vertex matches all four channels exactly.
        /// </summary>
        static bool Paints(Graphic g, Color32 c) => g && g.isActiveAndEnabled &&
            g.canvasRenderer.vertices.Any(v => v.color.r == c.r && v.color.g == c.g && v.color.b == c.b && v.color.a == c.a);
        /// <summary>
        /// Waits two frames after opening the layout page and after opening the themes page, so
        /// each page is built before the next click lands.
        /// </summary>
        static void OpenThemes(Game game) => game.Run("key Escape", "press PML HUD layout", "frame 2", "click HUD themes", "frame 2");
        static Transform SmallMap => Minimap.instance.m_smallRoot.transform;

        [Fact]
        public void ThemesPickedInTheEditorRestyleGaugesMapFramesWindowsAndInstruments() {
            using var game = new Game();
            OpenThemes(game);
            game.Run("click Talismans", "frame 2");
            // Picking a set writes HudStyleSettings.Set and gives both the health and stamina
            // instruments that model. The vanilla health background is switched off, and no map
            // frame appears yet because matching the map is a separate step.
            Assert.Equal(GaugeModel.Talismans, HudStyleSettings.Set.Value);
            Assert.Equal(GaugeModel.Talismans, At<InstrumentGaugeGraphic>("healthpanel/Health/PML health").Model);
            Assert.Equal(GaugeModel.Talismans, At<InstrumentGaugeGraphic>("staminapanel/PML stamina").Model);
            Assert.False(At<Image>("healthpanel/Health/bkg").enabled);
            Assert.False(SmallMap.Find("PML map frame"));

            // Matching takes the set's frame, window palette and instrument theme (Talismans: Crystal, Frost).
            game.Run("click Match gauges", "frame 2");
            Assert.Equal(HudMotif.Crystal, HudStyleSettings.Mini.EffectiveTheme);
            Assert.NotEmpty(SmallMap.Find("PML map frame").GetComponent<MapFrameGraphic>().canvasRenderer.vertices);
            Assert.Equal(107, WindowAppearance.Palette);
            // The instrument theme is visible in the scene dump as the name of the texture it
            // loads.
            Assert.Contains("Texture \"PML_frost\"", game.Show());

            // Vanilla removes the instrument objects entirely rather than hiding them, turns the
            // background image back on, drops the map frame and resets the window palette to 0.
            game.Run("click Vanilla", "frame 2");
            Assert.False(At<InstrumentGaugeGraphic>("healthpanel/Health/PML health"));
            Assert.True(At<Image>("healthpanel/Health/bkg").enabled);
            Assert.False(SmallMap.Find("PML map frame"));
            Assert.Equal(0, WindowAppearance.Palette);
            Assert.DoesNotContain("PML_frost", game.Show());

            // The window theme lives under My settings. The palette ends up as the PanelTheme's
            // integer value, so both use the same numbering.
            game.Run("click My settings", "click Windows", "frame 2", "click Pine", "frame 2");
            Assert.Equal(PanelTheme.Pine, NavigationSettings.MenuTheme.Value);
            Assert.Equal((int)PanelTheme.Pine, WindowAppearance.Palette);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void RestyledHudDrawsMotifBarsInstrumentsGlobesAndTheFeatheredFramedMap() {
            using var game = new Game();
            // Settings are written directly here, without the editor: Bars[0] is the health motif
            // and Models[1] the stamina model, as the assertions below show.
            HudStyleSettings.Bars[0].Value = HudMotif.Bronze;
            HudStyleSettings.Models[1].Value = GaugeModel.Flasks;
            HudStyleSettings.Mini.Theme.Value = HudMotif.Runes;
            // For the minimap, x of the appearance vector becomes the scale and y the CanvasGroup
            // alpha (checked at 1.5 and .5 below).
            HudPlacement.SetAppearance("minimap", new Vector2(1.5f, .5f));
            game.Run("frame 2");
            // The Bronze health bar is drawn by the themed graphic. The vanilla fast bar image is
            // disabled, so it cannot draw underneath.
            Assert.True(Paints(At<ResourceGaugeGraphic>("healthpanel/Health/PML health"), new Color32(224, 160, 91, 255)));
            Assert.False(At<Image>("healthpanel/Health/health_fast/bar").enabled);
            var flask = At<InstrumentGaugeGraphic>("staminapanel/PML stamina");
            Assert.Equal(GaugeModel.Flasks, flask.Model);
            Assert.NotEmpty(flask.canvasRenderer.vertices);
            // The flask shows the stamina value itself. The vanilla stamina text is silenced with
            // maxVisibleCharacters 0 instead of being deactivated.
            Assert.Equal("50", flask.Number.text);
            Assert.Equal(0, GameHud.m_staminaText.maxVisibleCharacters);

            Assert.Equal(1.5f, SmallMap.localScale.x, 3);
            Assert.Equal(.5f, Alpha(SmallMap), 3);
            Assert.NotEmpty(SmallMap.Find("PML map frame").GetComponent<MapFrameGraphic>().canvasRenderer.vertices);
            var surface = Minimap.instance.m_mapImageSmall;
            // The feathered copy is a child of the small map image and emits 16 vertices. Its
            // first vertex is fully transparent and its sixth fully opaque, so the edge fades out.
            // The original surface emits no vertices, so the map is not drawn twice.
            var copy = surface.GetComponentInChildren<FeatheredMapImage>().canvasRenderer.vertices;
            Assert.Equal(16, copy.Count);
            Assert.Equal(0, copy[0].color.a);
            Assert.Equal(255, copy[5].color.a);
            Assert.Empty(surface.canvasRenderer.vertices);

            // The Midgard set builds its own root with a Life reserve graphic, removes the
            // per-panel health gauge and silences the health text.
            HudStyleSettings.Set.Value = GaugeModel.Midgard;
            game.Run("frame 2");
            Assert.NotEmpty(At<MidgardGraphic>("PML Midgard/Life/Visual/Reserve").canvasRenderer.vertices);
            Assert.Equal(0, GameHud.m_healthText.maxVisibleCharacters);
            Assert.False(At<ResourceGaugeGraphic>("healthpanel/Health/PML health"));

            // Resetting every setting must undo everything: no Midgard root, vanilla text and bar
            // back, no frame or feathered copy, the surface back to its plain 4-vertex quad, and
            // scale 1.
            HudStyleSettings.Set.Value = GaugeModel.Default;
            HudStyleSettings.Bars[0].Value = HudMotif.Original;
            HudStyleSettings.Mini.Theme.Value = HudMotif.Original;
            HudPlacement.SetAppearance("minimap", Vector2.one);
            game.Run("frame 2");
            Assert.False(Root.Find("PML Midgard"));
            Assert.True(GameHud.m_healthText.maxVisibleCharacters > 0);
            Assert.True(At<Image>("healthpanel/Health/health_fast/bar").enabled);
            Assert.False(SmallMap.Find("PML map frame"));
            Assert.False(surface.GetComponentInChildren<FeatheredMapImage>());
            Assert.Equal(4, surface.canvasRenderer.vertices.Count);
            Assert.Equal(1f, SmallMap.localScale.x);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LowReserveHaloLightsBelowTheThresholdSteadyOrPulsing() {
            using var game = new Game();
            // Treats a halo whose graphic is disabled the same as a missing one, so both count as
            // unlit.
            GameObject Halo() { var t = Root.Find("healthpanel/Health/PML low reserve"); return t && t.GetComponent<GaugeHaloGraphic>().enabled ? t.gameObject : null; }
            // 15 damage leaves health at or above the warning threshold; one more point takes it
            // strictly below and lights the halo.
            game.Run("damage 15", "frame 1");
            Assert.Null(Halo());
            game.Run("damage 1", "frame 1");
            var halo = Halo().GetComponent<GaugeHaloGraphic>();
            Assert.NotEmpty(halo.canvasRenderer.vertices);
            // Its alpha over 80 frames, a little more than one pulse.
            float[] Alphas() => Enumerable.Range(0, 80).Select(_ => { game.Run("frame 1"); return halo.canvasRenderer.GetAlpha(); }).ToArray();
            var pulse = Alphas();
            // A pulsing halo must vary by more than .3 in alpha over the sampled frames. A steady
            // one must hold one value above .3 on every frame.
            Assert.True(pulse.Max() - pulse.Min() > .3f, string.Join(", ", pulse));
            GaugeWarning.Mode.Value = WarningLight.Steady;
            var steady = Alphas();
            Assert.True(steady[0] > .3f && steady.All(a => a == steady[0]), string.Join(", ", steady));
            // Enabled[0] switches the warning off for the health gauge alone. Mode Off hides it
            // even while that gauge is enabled.
            GaugeWarning.Enabled[0].Value = false;
            game.Run("frame 1");
            Assert.Null(Halo());
            GaugeWarning.Enabled[0].Value = true;
            GaugeWarning.Mode.Value = WarningLight.Off;
            game.Run("frame 1");
            Assert.Null(Halo());
        }

        [Fact]
        public void HaloWarnsStrictlyBelowTheThresholdAndPulsesFromAThirdToFullStrength() {
            // Traced: 59 of 150 is about 39.3%, below 40, so it warns; 60 of 150 is exactly 40%,
            // which does not warn. A maximum of 0 never warns, which avoids a zero division, and
            // neither does a negative value.
            Assert.True(GaugeWarning.Below(59f, 150f, 40));
            Assert.False(GaugeWarning.Below(60f, 150f, 40));
            Assert.False(GaugeWarning.Below(0f, 0f, 40));
            Assert.False(GaugeWarning.Below(-1f, 150f, 40));
            // With strength .65, Off gives 0 and Steady gives .65 whatever the time. Pulse gives
            // the full .65 at time 0, and .195 (30% of .65) at time 1/1.5.
            Assert.Equal(0f, GaugeWarning.Light(WarningLight.Off, 0f, .75f, .65f));
            Assert.Equal(.65f, GaugeWarning.Light(WarningLight.Steady, .3f, .75f, .65f), 4);
            Assert.Equal(.65f, GaugeWarning.Light(WarningLight.Pulse, 0f, .75f, .65f), 4);
            Assert.Equal(.195f, GaugeWarning.Light(WarningLight.Pulse, 1f / 1.5f, .75f, .65f), 4);
        }

        [Fact]
        public void GaugesFadeWhileExploringAndReturnOnAHitGivenOrTaken() {
            using var game = new Game();
            CombatHud.Enabled.Value = true;
            // With a 2-second delay the health panel idles at .35 alpha. A hit restores it to 1,
            // it is still opaque 110 frames later, and it has faded back by 125 frames.
            CombatHud.Delay.Value = 2f;
            game.Run("frame 2");
            var health = Root.Find("healthpanel/Health");
            Assert.Equal(.35f, Alpha(health), 3);
            game.Run("hit", "frame 1");
            Assert.Equal(1f, Alpha(health));
            game.Run("frame 110");
            Assert.Equal(1f, Alpha(health));
            game.Run("frame 15");
            Assert.Equal(.35f, Alpha(health), 3);
            // Damage taken counts as contact just as a hit given does.
            game.Run("damage 1", "frame 1");
            Assert.Equal(1f, Alpha(health));
            // A critical reserve stays opaque after the fight.
            game.Run("damage 15", "frame 130");
            Assert.Equal(1f, Alpha(health));
            CombatHud.Enabled.Value = false;
            game.Run("frame 1");
            Assert.Equal(1f, Alpha(health));
            // Turning the feature off removes the CanvasGroup instead of leaving one at alpha 1.
            Assert.Null(health.GetComponent<CanvasGroup>());
        }

        [Fact]
        public void ContactCountsOnlyARealHitBetweenThePlayerAndAnother() {
            using var game = new Game();
            var player = Player.m_localPlayer;
            var creature = Character.GetAllCharacters().First(c => c != player);
            CombatHud.Enabled.Value = true;
            // Not a hit on oneself, one that deals nothing, or one from nobody.
            var self = new HitData { m_damage = { m_damage = 1f } };
            self.SetAttacker(player);
            player.Damage(self);
            Assert.False(CombatHud.Fighting);
            var blank = new HitData();
            blank.SetAttacker(player);
            creature.Damage(blank);
            Assert.False(CombatHud.Fighting);
            player.Damage(new HitData { m_damage = { m_damage = 1f } });
            Assert.False(CombatHud.Fighting);
            game.Run("hit");
            Assert.True(CombatHud.Fighting);
            // Turning the setting off and on again ends the fight.
            CombatHud.Enabled.Value = false;
            CombatHud.Enabled.Value = true;
            Assert.False(CombatHud.Fighting);
        }

        [Fact]
        public void CombatForcesStaminaEitrAndRageVisibleAndMagicGearShowsTheEitrFlask() {
            using var game = new Game();
            // Models[2] is the eitr gauge. The flask is deactivated and the vanilla eitr bar kept
            // at alpha 0 until magic gear is equipped, and both hide again on unequip.
            HudStyleSettings.Models[2].Value = GaugeModel.Flasks;
            game.Run("frame 1");
            var flask = Root.Find("EitrPanel/PML eitr").gameObject;
            Assert.False(flask.activeSelf);
            Assert.Equal(0f, Alpha(GameHud.m_eitrBarRoot));
            game.Run("equip StaffFireball", "frame 1");
            Assert.True(flask.activeSelf);
            Assert.Equal(1f, Alpha(GameHud.m_eitrBarRoot));
            game.Run("unequip StaffFireball", "frame 1");
            Assert.False(flask.activeSelf);
            Assert.Equal(0f, Alpha(GameHud.m_eitrBarRoot));

            HudStyleSettings.Models[2].Value = GaugeModel.Default;
            CombatHud.Enabled.Value = true;
            // With the default model and the combat HUD on, the second stamina bar and the eitr
            // bar stay transparent outside a fight, even with eitr available, and become opaque
            // once Fighting is true.
            game.Run("equip TrinketBronze", "eat MushroomBlue", "frame 1");
            Player.m_localPlayer.AddEitr(100f);
            game.Run("frame 1");
            Assert.Equal(0f, Alpha(GameHud.m_staminaBar2Root));
            Assert.Equal(0f, Alpha(GameHud.m_eitrBarRoot));
            game.Run("hit", "frame 150");
            Assert.True(CombatHud.Fighting);
            Assert.Equal(1f, Alpha(GameHud.m_staminaBar2Root));
            Assert.Equal(1f, Alpha(GameHud.m_eitrBarRoot));
            // Rage spent during the fight still shows, empty.
            Assert.Equal(0f, Player.m_localPlayer.GetAdrenaline());
            Assert.Equal(1f, Alpha(GameHud.m_adrenalineBarRoot));
            Assert.Equal("0", GameHud.m_adrenalineText.text);
        }

        [Fact]
        public void MagicGearIsSorceryEitrUseOrAMagicBonus() {
            ItemDrop.ItemData.SharedData Gear(Skills.SkillType skill = Skills.SkillType.Swords) => new() { m_skillType = skill };
            SE_Stats Bonus() => ScriptableObject.CreateInstance<SE_Stats>();
            // Plain sword gear and null are not magic. BloodMagic skill, an eitr regen modifier or
            // a secondary attack that costs eitr each count on their own.
            Assert.False(EitrFlask.MagicEquipment(Gear()));
            Assert.False(EitrFlask.MagicEquipment(null));
            Assert.True(EitrFlask.MagicEquipment(Gear(Skills.SkillType.BloodMagic)));
            var regen = Gear(); regen.m_eitrRegenModifier = .1f;
            Assert.True(EitrFlask.MagicEquipment(regen));
            var spell = Gear(); spell.m_secondaryAttack = new Attack { m_attackEitrAdd = 5f };
            Assert.True(EitrFlask.MagicEquipment(spell));
            // A bonus effect with no magic stats does not count. A set effect counts once it
            // raises the eitr regen multiplier.
            var plain = Gear(); plain.m_equipStatusEffect = Bonus();
            Assert.False(EitrFlask.MagicEquipment(plain));
            var set = Gear(); set.m_setStatusEffect = Bonus();
            ((SE_Stats)set.m_setStatusEffect).m_eitrRegenMultiplier = 1.2f;
            Assert.True(EitrFlask.MagicEquipment(set));
            var skill = Gear(); var stats = Bonus(); skill.m_equipStatusEffect = stats;
            // Both skill slots of the bonus are checked: a Swords bonus alone is not magic, while
            // ElementalMagic in the second slot is.
            stats.m_skillLevel = Skills.SkillType.Swords; stats.m_skillLevelModifier = 10f;
            Assert.False(EitrFlask.MagicEquipment(skill));
            stats.m_skillLevel2 = Skills.SkillType.ElementalMagic; stats.m_skillLevelModifier2 = 10f;
            Assert.True(EitrFlask.MagicEquipment(skill));
        }

        [Fact]
        public void ThemedMealSlotsShowTimersAndTheCanEatAgainMark() {
            using var game = new Game();
            game.Run("eat CookedMeat", "eat Honey", "frame 1");
            var meals = Root.Find(MealHud.RootName);
            var slots = meals.GetComponentsInChildren<MealFrameGraphic>();
            // Three slots are always built, and the one with no meal shows an empty timer. The
            // vanilla food0 slot is faded to alpha 0 instead of being removed.
            Assert.Equal(new[] { "20m", "15m", "" }, slots.Select(s => s.transform.Find("Time").GetComponent<TMP_Text>().text));
            Assert.Equal(0f, Alpha(GameHud.m_healthPanel.Find("food0")));
            var gold = new Color32(255, 215, 112, 255);
            Assert.DoesNotContain(slots, s => Paints(s, gold));
            // Lowering the second meal's remaining time to 400 seconds makes only that slot paint
            // the gold can-eat-again mark. Eating Honey again refreshes it and clears the mark.
            Player.m_localPlayer.GetFoods()[1].m_time = 400f;
            game.Run("frame 1");
            Assert.True(Paints(slots[1], gold));
            Assert.False(Paints(slots[0], gold));
            Assert.StartsWith("ate Honey", game.Run("eat Honey"));
            Assert.False(Paints(slots[1], gold));

            // The vertical layout resizes the meal root to 58 by 204 and places the third slot at
            // y -61.
            HudThemeSet.Current.VerticalMeals.Value = true;
            game.Run("frame 1");
            Assert.Equal(new Vector2(58f, 204f), ((RectTransform)meals).sizeDelta);
            Assert.Equal(-61f, ((RectTransform)slots[2].transform).anchoredPosition.y);
            // Turning themed meals off destroys the root and restores the vanilla slot to full
            // opacity.
            HudStyleSettings.ThemedMeals.Value = false;
            game.Run("frame 1");
            Assert.False(Root.Find(MealHud.RootName));
            Assert.Equal(1f, Alpha(GameHud.m_healthPanel.Find("food0")));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void PotionsShowInTheirOwnPanelWithTheirTooltip() {
            using var game = new Game();
            game.Run("eat MeadHealthMinor", "effect Rested", "frame 1");
            var shown = game.Show();
            // The potion moves into its own panel with a 2:00 timer. Other effects such as Rested
            // stay in the status effect list, and the potion is not listed there twice.
            Assert.Contains("PML Potions/Slot/Time \"2:00\"", shown);
            Assert.Contains("StatusEffects/Rested/Name \"Rested\"", shown);
            Assert.DoesNotContain("StatusEffects/Potion_health_minor", shown);
            // Hovering the potion alone shows no tooltip box; the Healing tooltip appears only
            // after Tab is pressed.
            game.Run("mouse 440 1040", "frame 1");
            Assert.DoesNotContain("Box \"Healing\"", game.Show());
            game.Run("key Tab", "frame 1");
            Assert.Contains("Box \"Healing\"", game.Show());
            // With the potion panel off, its root is gone and the potion returns to the vanilla
            // status effect list.
            HudThemeSet.Potions.Value = false;
            game.Run("frame 1");
            shown = game.Show();
            Assert.DoesNotContain(PotionHud.RootName, shown);
            Assert.Contains("StatusEffects/Potion_health_minor/Name \"Healing\"", shown);
            Assert.Empty(Engine.Errors);
        }
    }
}
