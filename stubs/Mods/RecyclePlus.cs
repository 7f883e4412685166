// Stand-in for the optional RecyclePlus plug-in: the trash button it adds under the inventory, its artwork and its label colour setting.
using BepInEx;
using BepInEx.Configuration;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RecyclePlus {
    [BepInPlugin("TastyChickenLegs.RecyclePlus", "RecyclePlus", "1.0.0")]
    public class RecyclePlusPlugin : BaseUnityPlugin {
        public static Sprite trashSprite, bgSprite;
        ConfigEntry<Color> m_trashColor;
        static readonly Vector2 Centre = new Vector2(0.5f, 0.5f);

        /// <summary>Marks the trash button under the inventory.</summary>
        public class TrashButton : MonoBehaviour { }

        void Awake() {
            m_trashColor = Config.Bind("General", "TrashColor", new Color(1f, 0.55f, 0.4f), "The colour of the trash label.");
            trashSprite = GameUi.Art("trash", new Color32(150, 150, 150, 255));
            bgSprite = GameUi.Art("trash_bkg", new Color32(70, 55, 40, 255));
        }

        /// <summary>Adds the trash button below the player's inventory once the inventory exists.</summary>
        void Update() {
            var gui = InventoryGui.instance;
            if (!gui || gui.m_player.Find("Trash")) return;
            var trash = GameUi.Rect("Trash", gui.m_player, new Vector2(1f, 0f), Centre, new Vector2(-60f, -30f), new Vector2(120f, 44f));
            trash.gameObject.AddComponent<TrashButton>();
            trash.gameObject.AddComponent<Image>().sprite = bgSprite;
            var label = GameUi.Rect("ac_text", trash, new Vector2(0.5f, 0.5f), Centre, new Vector2(20f, 0f), new Vector2(70f, 40f)).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = "Trash";
            label.color = m_trashColor.Value;
            var bin = GameUi.Rect("ButtonCanvas", trash, new Vector2(0f, 0.5f), Centre, new Vector2(22f, 0f), new Vector2(40f, 40f));
            bin.gameObject.AddComponent<Button>().targetGraphic = bin.gameObject.AddComponent<Image>();
            bin.GetComponent<Image>().sprite = trashSprite;
        }
    }
}
