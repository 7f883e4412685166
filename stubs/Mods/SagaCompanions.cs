// Stand-in for the optional Saga Companions plug-in: its menu colours and its trade view, which takes them.
using BepInEx;
using UnityEngine;

namespace Ellavex.SagaCompanions {
    [BepInPlugin("com.ellavex.sagacompanions", "Saga Companions", "1.0.0")]
    public class SagaCompanionsPlugin : BaseUnityPlugin {
        void Awake() => Dialogue.tradePanel = gameObject.AddComponent<CompanionTradeView>();
    }

    /// <summary>The companion menus' colours.</summary>
    public struct CompanionTheme {
        public Color32 Body, Hover, Disabled, Ink;

        public CompanionTheme(Color32 body, Color32 hover, Color32 disabled, Color32 ink) {
            Body = body;
            Hover = hover;
            Disabled = disabled;
            Ink = ink;
        }

        /// <summary>The mod's own colours.</summary>
        public static CompanionTheme For() =>
            new CompanionTheme(new Color32(58, 44, 30, 255), new Color32(84, 64, 42, 255), new Color32(70, 60, 50, 255), new Color32(236, 200, 140, 255));
    }

    public static class Dialogue {
        internal static CompanionTradeView tradePanel;
    }

    /// <summary>The trade view: takes the theme again while none is applied or its slots are dirty.</summary>
    public class CompanionTradeView : MonoBehaviour {
        CompanionTheme? appliedTheme;
        bool slotsDirty;

        void Update() {
            if (appliedTheme != null && !slotsDirty) return;
            appliedTheme = CompanionTheme.For();
            slotsDirty = false;
        }
    }
}
