/*
 * Tracks when the local player last dealt or took positive damage and uses that moment to choose
 * HUD gauge opacity: combat opacity while inside the CalmAfterSeconds window, exploration opacity
 * after it, and full opacity when the feature is off, the layout editor is active or a reserve is
 * critical. Two Harmony prefixes feed OnContact, one for damage the local player deals and one for
 * damage it receives. A Hud.Update postfix forces the stamina, eitr and adrenaline gauges visible
 * while fighting or critical, and also drives the eitr flask visibility.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static UnityEngine.GUILayout;

namespace PlayerMapLayers
{
    /// <summary>Opt-in HUD gauges: dimmer during exploration, clearer after a contact with the local character.</summary>
    internal static class CombatHud
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Explore, Combat, Delay;

        /// <summary>
        /// Starts at negative infinity so that unscaledTime minus it is infinite, which is never
        /// below Delay; Fighting stays false until the first contact.
        /// </summary>
        static float _lastHit = float.NegativeInfinity;
        /// <summary>
        /// Remembers which local player the contact belonged to; Fighting compares it with the
        /// current local player, so a contact recorded for an earlier player object does not count.
        /// </summary>
        static Player _player;

        internal static bool Active => Plugin.IsEnabled && Enabled?.Value == true;
        /// <summary>
        /// Uses unscaled time, so pausing or time scaling does not stretch the window. Example:
        /// Delay 8 and a contact at 100.0 give fighting at 107.9 and calm from 108.0.
        /// </summary>
        internal static bool Fighting => Active && _player && _player == Player.m_localPlayer &&
            Time.unscaledTime - _lastHit < Delay.Value;

        internal static void Bind(ConfigFile file)
        {
            // Detaches Reset from the previous entry before rebinding, so repeated Bind calls do
            // not leave it subscribed more than once or on a stale entry.
            if (Enabled != null) Enabled.SettingChanged -= Reset;
            Enabled = file.Bind("Exploration and combat", "Enabled", false, L10n.Pick("Exploration and combat HUD", "HUD Exploration et Combat"));
            var range = new AcceptableValueRange<float>(0f, 1f);
            Explore = file.Bind("Exploration and combat", "ExplorationOpacity", .35f, new ConfigDescription(L10n.Pick("Exploration opacity", "Opacité en exploration"), range));
            Combat = file.Bind("Exploration and combat", "CombatOpacity", 1f, new ConfigDescription(L10n.Pick("Combat opacity", "Opacité en combat"), range));
            Delay = file.Bind("Exploration and combat", "CalmAfterSeconds", 8f, new ConfigDescription(L10n.Pick("Return to exploration after", "Retour en exploration après"), new AcceptableValueRange<float>(2f, 30f)));
            Enabled.SettingChanged += Reset;
            // Clears the contact state on every bind; Reset also runs whenever Enabled is toggled.
            Reset(null, null);
        }
        static void Reset(object sender, EventArgs args) { _player = null; _lastHit = float.NegativeInfinity; }

        internal static void OnContact(Character target, Character attacker)
        {
            var player = Player.m_localPlayer;
            // A contact counts only when both characters exist and differ and the local player is
            // one of them; fights between other characters are ignored.
            if (!Active || !player || !target || !attacker || target == attacker ||
                target != player && attacker != player) return;
            _player = player; _lastHit = Time.unscaledTime;
        }

        internal static bool Critical(GaugeReserve reserve)
        {
            return GaugeWarning.Below(reserve.Current, reserve.Capacity, GaugeWarning.Threshold.Value);
        }

        internal static float Opacity(bool critical)
        {
            // Dimming applies only when the feature is on, the layout editor is inactive and the
            // reserve is not critical. With defaults, a calm non-critical gauge gets 0.35 and a
            // fighting one 1.
            return Active && !HudLayoutEditor.Active && !critical
                ? (Fighting ? Combat : Explore).Value
                : 1f;
        }

        internal static void Draw()
        {
            Enabled.Value = Toggle(Enabled.Value, L10n.Pick("Exploration and combat HUD", "HUD Exploration et Combat"));
            if (!Enabled.Value) return;
            PlayerMapLayersUi.DrawScale(Explore, L10n.Pick("Exploration opacity", "Opacité en exploration"), 0f, 1f);
            PlayerMapLayersUi.DrawScale(Combat, L10n.Pick("Combat opacity", "Opacité en combat"), 0f, 1f);
            // The delay label shows at most one decimal, for example "8 s" or "12.5 s".
            PlayerMapLayersUi.DrawScale(Delay, L10n.Pick("Return to exploration after", "Retour en exploration après"), 2f, 30f, Delay.Value.ToString("0.#") + " s");
        }
    }

    /// <summary>Local character's damage only.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class OutgoingHudHit
    {
        /// <summary>
        /// Runs before the damage is applied and skips hits that would land on nothing: dead,
        /// teleporting or cutscene targets, dodge invincibility against dodgeable hits, zero total
        /// damage, and other players with PvP off unless the hit ignores PvP. &amp;&amp; binds
        /// tighter than || in this condition.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            if (!CombatHud.Active || !Player.m_localPlayer || hit == null ||
                hit.GetAttacker() != Player.m_localPlayer || __instance == Player.m_localPlayer ||
                __instance.IsDead() || __instance.IsTeleporting() || __instance.InCutscene() ||
                hit.m_dodgeable && __instance.IsDodgeInvincible() || hit.GetTotalDamage() <= 0f ||
                __instance.IsPlayer() && !__instance.IsPVPEnabled() && !hit.m_ignorePVP) return;
            CombatHud.OnContact(__instance, Player.m_localPlayer);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.OnDamaged))]
    internal static class IncomingHudHit
    {
        static void Prefix(Character ___m_character, HitData hit, Character attacker)
        {
            // ___m_character is the SEMan's private character field injected by Harmony. A null
            // attacker passes through and is rejected inside OnContact.
            if (CombatHud.Active && ___m_character && ___m_character == Player.m_localPlayer &&
                hit != null && hit.GetTotalDamage() > 0f) CombatHud.OnContact(___m_character, attacker);
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
    internal static class CombatGaugeVisibility
    {
        /// <summary>
        /// The animator parameter hash is computed once and reused on every update.
        /// </summary>
        static readonly int Visible = Animator.StringToHash("Visible");

        static void Postfix(Hud __instance)
        {
            var player = Player.m_localPlayer;
            // Leaves the gauges untouched when the HUD root is missing, inactive or hidden by the
            // user, when the player is dead, or when a non-vanilla theme is combined with the
            // Midgard style.
            if (!Plugin.IsEnabled || !player || !__instance.m_rootObject ||
                !__instance.m_rootObject.activeInHierarchy || Hud.IsUserHidden() || player.IsDead() ||
                !HudThemeSet.Vanilla && HudStyleSettings.Set.Value == GaugeModel.Midgard) return;
            // Eitr flask visibility is handled even when the combat HUD is off; everything after
            // the second Active check needs the combat HUD.
            bool flask = HudStyleSettings.ModelFor(GaugeReserve.Eitr) == GaugeModel.Flasks;
            if (!flask && !CombatHud.Active) return;
            var eitr = GaugeReserve.Read(GaugeReserve.Eitr, player);
            // As a postfix this overrides the Visible flag that the vanilla update has just set on
            // the eitr animator.
            if (flask && __instance.m_eitrAnimator)
                __instance.m_eitrAnimator.SetBool(Visible, EitrFlask.Visible(player, eitr) ||
                    HudLayoutEditor.Previewing("eitr"));
            if (!CombatHud.Active) return;
            bool fighting = CombatHud.Fighting;

            // Only ever sets Visible to true, so it adds visibility on top of the vanilla decision
            // and never hides a gauge; reserves with zero capacity are skipped.
            void Show(Animator animator, GaugeReserve reserve)
            {
                if (animator && reserve.Capacity > 0f && (fighting || CombatHud.Critical(reserve)))
                    animator.SetBool(Visible, true);
            }

            Show(__instance.m_staminaAnimator, GaugeReserve.Read(GaugeReserve.Stamina, player));
            Show(__instance.m_eitrAnimator, eitr);

            var adrenaline = GaugeReserve.Read(GaugeReserve.Adrenaline, player);
            // This runs before Show, so the forced empty values are already in place when the bar
            // becomes visible.
            if (adrenaline.Capacity > 0f && adrenaline.Current <= 0f && (fighting || CombatHud.Critical(adrenaline)))
            {   // The vanilla visibility line ignores empty (but visible) bars.
                __instance.m_adrenalineText.text = "0";
                __instance.m_adrenalineBarFast.SetValue(0f);
                __instance.m_adrenalineBarSlow.SetValue(0f);
            }
            Show(__instance.m_adrenalineAnimator, adrenaline);
        }
    }
}
