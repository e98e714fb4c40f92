// Stand-in for the game's RoR2.UI (game not available here): the HUD, whose Awake runs the On.RoR2.UI.HUD.Awake hooks.
using UnityEngine;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        public GameObject mainUIPanel;
        public GameObject targetBodyObject;
        public CharacterMaster targetMaster;

        private void Awake() { On.RoR2.UI.HUD.Call_Awake(self => { }, this); }

        // the HUD shows its master's current body
        private void Update() { targetBodyObject = targetMaster ? targetMaster.GetBodyObject() : null; }
    }

    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { }
}
