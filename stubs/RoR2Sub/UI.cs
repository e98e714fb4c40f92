// Stand-in for the game's RoR2.UI (game not available here): the HUD, whose Awake runs the On.RoR2.UI.HUD.Awake hooks.
using UnityEngine;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        public GameObject mainUIPanel;
        public GameObject targetBodyObject;

        private void Awake() { On.RoR2.UI.HUD.Call_Awake(self => { }, this); }
    }

    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { }
}
