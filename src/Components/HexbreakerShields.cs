/*
 * Shows the two shields and hides the sword while the body's primary skill is hexbreakerSkillDef,
 * and does the reverse otherwise. Start finds the objects once, and Update checks the skill four
 * times a second, changing visibility only when the choice flips.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // The Hexbreaker variant carries shields instead of the sword. This component finds the
    // two shields and the sword on the model and keeps them tied to which variant the body
    // currently wields (the primary skill).
    public class HexbreakerShields : MonoBehaviour
    {
        // The primary skill that selects the Hexbreaker variant.
        public static SkillDef hexbreakerSkillDef;

        private CharacterBody body;
        private GameObject left;
        private GameObject right;
        private GameObject sword;
        /// <summary>
        /// -1 differs from both 0 and 1, so the first check always applies visibility.
        /// </summary>
        private int state = -1; // -1: never applied
        private float timer;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            Transform modelTransform = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            // Without a model there is nothing to toggle, so the component disables itself.
            if (!modelTransform)
            {
                enabled = false;
                return;
            }
            // Includes inactive children, so shields that start hidden are still found.
            foreach (Transform t in modelTransform.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "HexbreakerShieldL") left = t.gameObject;
                else if (t.name == "HexbreakerShieldR") right = t.gameObject;
            }
            ChildLocator locator = modelTransform.GetComponent<ChildLocator>();
            Transform swordChild = locator ? locator.FindChild("SwordModel") : null;
            if (swordChild) sword = swordChild.gameObject;
        }

        private void Update()
        {
            timer -= Time.deltaTime;
            if (timer > 0f)
                return;
            timer = 0.25f;

            // False when hexbreakerSkillDef is unset or there is no primary, so the sword stays
            // shown.
            bool hexbreaker = hexbreakerSkillDef && body && body.skillLocator && body.skillLocator.primary
                              && body.skillLocator.primary.skillDef == hexbreakerSkillDef;
            int want = hexbreaker ? 1 : 0;
            if (want == state)
                return;
            state = want;

            if (left) left.SetActive(hexbreaker);
            if (right) right.SetActive(hexbreaker);
            if (sword) sword.SetActive(!hexbreaker);
        }
    }
}
