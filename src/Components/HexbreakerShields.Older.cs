/*
 * Shows two shield objects and hides the sword object on the character model while the primary
 * skill slot holds the skill in the static field, and does the reverse otherwise. Start finds the
 * three objects once. The shields are found by name among all children, inactive ones included,
 * and the sword through the model's ChildLocator. Update then rechecks the skill at most every
 * quarter second and calls SetActive only when the result changes.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.Components {
    // Shows the shields instead of the sword while the Hexbreaker primary is equipped.
    public class HexbreakerShields : MonoBehaviour {
        public static RoR2.Skills.SkillDef hexbreakerSkillDef;

        private CharacterBody body;
        private GameObject left;
        private GameObject right;
        private GameObject sword;
        private float timer;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!model) {
                // Disabling the component stops Update from running, so a body without a model
                // never polls.
                enabled = false;
                return;
            }
            foreach (Transform child in model.GetComponentsInChildren<Transform>(true)) {
                if (child.name == "HexbreakerShieldL") left = child.gameObject;
                else if (child.name == "HexbreakerShieldR") right = child.gameObject;
            }
            ChildLocator locator = model.GetComponent<ChildLocator>();
            Transform swordTransform = locator ? locator.FindChild("SwordModel") : null;
            if (swordTransform) sword = swordTransform.gameObject;
        }

        private void Update()
        {
            // The timer starts at zero, so the first Update checks at once; later checks come 0.25
            // seconds apart.
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = 0.25f;

            bool active = hexbreakerSkillDef && body && body.skillLocator && body.skillLocator.primary
                && body.skillLocator.primary.skillDef == hexbreakerSkillDef;
            int next = active ? 1 : 0;
            // state starts at -1, so the first check always sets all three objects; after that
            // they are touched only when the result flips.
            if (next == state) return;
            state = next;

            if (left) left.SetActive(active);
            if (right) right.SetActive(active);
            if (sword) sword.SetActive(!active);
        }

        private int state = -1;
    }
}
