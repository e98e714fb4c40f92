using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    /// <summary>
    /// Feeds the animator a smoothly blended hexSprint value (instead of a binary sprint flag) and,
    /// when HexcasterStaticValues.runAnimationSpeed is not 1, a walkSpeed value scaled by it.
    /// Also pins the AimYaw / AimPitch layers to the normalized time given by their
    /// aimYawCycle / aimPitchCycle parameters while their states aren't playing.
    /// Runs late in Update so the values apply this frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class HexAnimatorDriver : MonoBehaviour
    {
        /// <summary>
        /// A full 0-to-1 sprint blend takes this many seconds.
        /// </summary>
        private const float BlendTime = 0.25f;

        private static readonly int SprintHash = Animator.StringToHash("hexSprint");
        private static readonly int WalkSpeedHash = Animator.StringToHash("walkSpeed");
        private static readonly int YawHash = Animator.StringToHash("aimYawCycle");
        private static readonly int PitchHash = Animator.StringToHash("aimPitchCycle");

        private CharacterBody body;
        private ModelLocator modelLocator;
        private Animator animator;
        private bool hasParam;
        private float sprint;
        private int yawLayer = -1;
        private int pitchLayer = -1;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            modelLocator = GetComponent<ModelLocator>();
        }

        private void Update()
        {
            // The animator is looked up lazily because the model may not exist yet at Awake, and
            // the lookup is retried whenever it is missing.
            if (!animator)
            {
                if (!modelLocator || !modelLocator.modelTransform)
                    return;
                animator = modelLocator.modelTransform.GetComponent<Animator>();
                if (!animator)
                    return;
                // Writing to a float parameter the controller lacks would log warnings, so the
                // sprint blend is written only when it exists.
                hasParam = false;
                foreach (AnimatorControllerParameter p in animator.parameters)
                {
                    if (p.nameHash != SprintHash)
                        continue;
                    hasParam = true;
                    break;
                }

                // missing layers resolve to -1 and the hold is skipped
                yawLayer = animator.GetLayerIndex("AimYaw");
                pitchLayer = animator.GetLayerIndex("AimPitch");
            }

            float target = body && body.isSprinting ? 1f : 0f;

            sprint = Mathf.MoveTowards(sprint, target, Time.deltaTime / BlendTime);
            if (hasParam)
                animator.SetFloat(SprintHash, sprint);

            // scales the run cycle's playback to the body's move speed
            if (body && !Mathf.Approximately(HexcasterStaticValues.runAnimationSpeed, 1f))
                animator.SetFloat(WalkSpeedHash, body.moveSpeed * HexcasterStaticValues.runAnimationSpeed);

            HoldAt(yawLayer, YawHash);
            HoldAt(pitchLayer, PitchHash);
        }

        // Pins a layer whose current state isn't playing (and isn't transitioning) to the
        // normalized time held in its parameter.
        private void HoldAt(int layer, int param)
        {
            if (layer < 0)
                return;
            AnimatorStateInfo st = animator.GetCurrentAnimatorStateInfo(layer);
            // A playing or transitioning layer is left to advance normally.
            if (animator.IsInTransition(layer) || st.speed != 0f)
                return;
            // Kept below 1 so that normalized time does not wrap around to the start of the clip.
            float f = Mathf.Clamp(animator.GetFloat(param), 0f, 0.999f);
            // Replaying the same state at a chosen time scrubs a paused pose clip to match the aim
            // value.
            animator.Play(st.fullPathHash, layer, f);
        }
    }
}
