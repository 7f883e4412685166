// Stand-in for the optional Worldcraft plug-in: the build menu's title bar with its menu-scale slider, the lock badge on locked pieces and the lock reason in the piece's description.
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Worldcraft {
    [BepInPlugin("Zephyrfit.Worldcraft", "Worldcraft", "1.0.0")]
    public class WorldcraftPlugin : BaseUnityPlugin {
        static readonly Color Gold = new Color32(0xE6, 0xBB, 0x73, 255);
        static ConfigEntry<string> s_locked;
        Harmony m_harmony;

        void Awake() {
            s_locked = Config.Bind("Progression", "LockedPieces", "piece_cartographytable", "Pieces locked until the server unlocks them, comma separated.");
            m_harmony = new Harmony("Zephyrfit.Worldcraft");
            m_harmony.Patch(AccessTools.Method(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu)), postfix: new HarmonyMethod(typeof(WorldcraftPlugin), nameof(TitleBar)));
            m_harmony.Patch(AccessTools.Method(typeof(BuildUiPieceButton), nameof(BuildUiPieceButton.UpdateRequirements)), postfix: new HarmonyMethod(typeof(WorldcraftPlugin), nameof(Badge)));
            m_harmony.Patch(AccessTools.Method(typeof(Hud), nameof(Hud.SetupPieceInfo)), postfix: new HarmonyMethod(typeof(WorldcraftPlugin), nameof(Reason)));
        }

        void OnDestroy() => m_harmony.UnpatchSelf();

        static bool Locked(Piece piece) => piece && s_locked.Value.Split(',').Any(name => name.Trim() == piece.name);

        /// <summary>Adds the title bar above the piece panel once: a caption and the slider that scales the menu.</summary>
        static void TitleBar(BuildUi __instance) {
            var panel = __instance.transform.Find("bar/SelectionWindow");
            if (panel.Find("Worldcraft title bar")) return;
            var bar = Rect("Worldcraft title bar", panel, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, 0f), new Vector2(0f, 30f));
            bar.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.1f, 0.08f, 0.95f);
            var caption = Rect("Caption", bar, new Vector2(1f, 0f), Vector2.one, new Vector2(-230f, 0f), new Vector2(-160f, 0f)).gameObject.AddComponent<TextMeshProUGUI>();
            caption.text = "Scale";
            caption.color = Gold;
            var scale = Rect("Scale", bar, new Vector2(1f, 0f), Vector2.one, new Vector2(-150f, 8f), new Vector2(-10f, -8f));
            scale.gameObject.AddComponent<Image>();
            var slider = scale.gameObject.AddComponent<Slider>();
            slider.minValue = 0.5f;
            slider.maxValue = 1.5f;
            slider.value = 1f;
            slider.handleRect = Rect("Handle", scale, Vector2.zero, new Vector2(0f, 1f), Vector2.zero, new Vector2(12f, 0f));
            slider.handleRect.gameObject.AddComponent<Image>();
            slider.onValueChanged.AddListener(value => __instance.m_bar.transform.localScale = Vector3.one * value);
        }

        /// <summary>Shows the lock badge on a locked piece's button.</summary>
        static void Badge(BuildUiPieceButton __instance) {
            var badge = __instance.transform.Find("Worldcraft lock");
            if (!badge) {
                badge = Rect("Worldcraft lock", __instance.transform, Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 16f));
                badge.gameObject.AddComponent<Image>().color = new Color(0.2f, 0.15f, 0.1f, 0.9f);
                var label = Rect("Label", badge, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
                label.text = "Locked";
                label.color = Gold;
            }
            badge.gameObject.SetActive(Locked(__instance.m_piece));
        }

        /// <summary>Adds the lock reason to a locked piece's description.</summary>
        static void Reason(Hud __instance, Piece piece) {
            if (Locked(piece)) __instance.m_pieceDescription.text += "\n<color=#e6bb73>Locked by the world's progression</color>";
        }

        static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax) {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }
    }
}
