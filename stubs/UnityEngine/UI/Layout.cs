// Stand-in for uGUI's HorizontalLayoutGroup and RectMask2D: markers; a RectMask2D clips raycasts to its rect.
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    [RequireComponent(typeof(RectTransform))]
    public class HorizontalLayoutGroup : UIBehaviour { }

    [DisallowMultipleComponent]
    public class RectMask2D : UIBehaviour { }
}
