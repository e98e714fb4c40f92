/*
 * Shows armour plates on the body's model while the body has the Agathys buff. Start gathers every
 * model child whose name starts with PatronArmor_ and remembers its scale. Update polls the buff
 * ten times a second and, when the state changes, flips shown, updates the shared count, and on
 * turning on plays a sound and activates the plates. Every frame a blend value then moves toward 1
 * or 0 and scales the plates from it. Plates are turned off once fully folded.
 */
using System.Collections.Generic;
using HexcasterMod.Survivors.Hexcaster;
using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.Components {
    /// <summary>
    /// The armour plates on the model (children named "PatronArmor_"). They unfold while the
    /// body has Agathys and fold away when it ends.
    /// </summary>
    public class PatronArmor : MonoBehaviour {
        private readonly List<Transform> plates = new List<Transform>();
        private readonly List<Vector3> baseScales = new List<Vector3>();
        private CharacterBody body;
        private bool shown;
        private float blend;
        private float checkTimer;

        /// <summary>How many plate sets are shown, counted whenever one is shown or hidden.</summary>
        static int shownCount;
        public static bool AnyShown => shownCount > 0;

        public bool Shown => shown;

        /// <summary>How long the plates take to unfold and to fold away.</summary>
        const float onTime = 0.22f, offTime = 0.18f;

        void Start() {
            body = GetComponent<CharacterBody>();
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            // With no model, or with no plates found below, the component disables itself and
            // Update never runs.
            if (!model) { enabled = false; return; }
            // Passing true includes inactive children, so plates that start hidden are still
            // found.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) {
                if (t.name.StartsWith("PatronArmor_")) { plates.Add(t); baseScales.Add(t.localScale); }
            }
            if (plates.Count == 0) enabled = false;
        }

        void Update() {
            checkTimer -= Time.deltaTime;
            if (checkTimer <= 0f) {
                checkTimer = 0.1f;
                // A dead body counts as off even while it still holds the buff. Because of the
                // 0.1-second poll, a change can show up to that much late.
                bool on = body && body.healthComponent && body.healthComponent.alive
                          && body.HasBuff(HexcasterBuffs.agathysBuff);
                if (on != shown) {
                    shown = on;
                    shownCount += on ? 1 : -1;
                    if (on) {
                        Util.PlaySound("Play_loader_m1_impact", gameObject);
                        for (int i = 0; i < plates.Count; i++)
                            if (plates[i]) plates[i].gameObject.SetActive(true);
                    }
                }
            }
            float target = shown ? 1f : 0f;
            // Once the blend has settled there is nothing to animate, so the frame ends here.
            if (Mathf.Approximately(blend, target)) return;
            // The blend crosses from 0 to 1 in 0.22 seconds while unfolding and back in 0.18
            // seconds while folding.
            blend = Mathf.MoveTowards(blend, target, Time.deltaTime / (shown ? onTime : offTime));
            // While unfolding, the ease runs from 0 at blend 0 to 1 at blend 1, so plates start at
            // 1.3 times their base scale and settle at 1. Lerp clamps the ease's overshoot, so
            // they never dip below base. While folding, the scale is the blend itself, shrinking
            // linearly to zero.
            float scale = shown ? Mathf.Lerp(1.3f, 1f, EaseOutBack(blend)) : blend;
            for (int i = 0; i < plates.Count; i++) {
                if (!plates[i]) continue;
                plates[i].localScale = baseScales[i] * scale;
                // Plates turn off only after folding reaches zero, so the shrink plays out first.
                if (!shown && blend <= 0f) plates[i].gameObject.SetActive(false);
            }
        }

        void OnDestroy() {
            if (shown) shownCount--;
        }

        /// <summary>An ease with a single overshoot, used while the plates unfold.</summary>
        static float EaseOutBack(float x) {
            return 1f + 2.70158f * Mathf.Pow(x - 1f, 3f) + 1.70158f * Mathf.Pow(x - 1f, 2f);
        }
    }
}
