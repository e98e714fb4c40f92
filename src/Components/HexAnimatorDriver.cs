/*
 * Runs each frame after default-order scripts (execution order 1000), so its values overwrite
 * those set earlier in the frame. It finds the model's Animator once, pins hexSprint to 0, sets
 * walkSpeed from move speed when runAnimationSpeed is not 1, and re-plays each aim layer's current
 * state at the time given by its cycle parameter.
 */
using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // Keeps the model animator in line each frame: clamps the sprint blend, drives the walk
    // speed and holds parked aim layers at their current cycle.
    [DefaultExecutionOrder(1000)]
    public class HexAnimatorDriver : MonoBehaviour
    {
        // `hexSprint` above its 0.5 blend threshold swaps to the sprint clips. Clamp the
        // parameter at the model animator every frame so it always sits on the walk blend tree.
        private static readonly int SprintHash = Animator.StringToHash("hexSprint");
        private static readonly int WalkSpeedHash = Animator.StringToHash("walkSpeed");
        private static readonly int YawHash = Animator.StringToHash("aimYawCycle");
        private static readonly int PitchHash = Animator.StringToHash("aimPitchCycle");

        private CharacterBody body;
        private ModelLocator modelLocator;
        private Animator animator;
        /// <summary>
        /// Whether the controller has hexSprint, checked once, so SetFloat is never called on a
        /// missing parameter.
        /// </summary>
        private bool hasParam;
        /// <summary>
        /// -1 means the layer is absent, and HoldAt then skips it.
        /// </summary>
        private int yawLayer = -1;
        private int pitchLayer = -1;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            modelLocator = GetComponent<ModelLocator>();
        }

        private void Update()
        {
            // The lookup repeats each frame until the model exists, and again if the animator is
            // destroyed.
            if (!animator)
            {
                if (!modelLocator || !modelLocator.modelTransform)
                    return;
                animator = modelLocator.modelTransform.GetComponent<Animator>();
                if (!animator)
                    return;
                hasParam = false;
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                {
                    if (parameter.nameHash == SprintHash)
                    {
                        hasParam = true;
                        break;
                    }
                }
                yawLayer = animator.GetLayerIndex("AimYaw");
                pitchLayer = animator.GetLayerIndex("AimPitch");
            }

            if (hasParam)
                animator.SetFloat(SprintHash, 0f);

            // Drive the walk blend from the body's move speed, scaled by the configured
            // animation speed. Left untouched only at exactly 1.
            if (body && !Mathf.Approximately(HexcasterStaticValues.runAnimationSpeed, 1f))
                animator.SetFloat(WalkSpeedHash, body.moveSpeed * HexcasterStaticValues.runAnimationSpeed);

            HoldAt(yawLayer, YawHash);
            HoldAt(pitchLayer, PitchHash);
        }

        private void HoldAt(int layer, int param)
        {
            if (layer < 0)
                return;
            // Only parked layers (speed 0) outside a transition are set to the current cycle.
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer);
            if (animator.IsInTransition(layer) || state.speed != 0f)
                return;
            // Kept below 1 so the pose stays inside the clip: a cycle of 1.2 plays at 0.999.
            float cycle = Mathf.Clamp(animator.GetFloat(param), 0f, 0.999f);
            // Re-playing the same state at this time each frame lets the parameter, not playback,
            // decide the pose.
            animator.Play(state.fullPathHash, layer, cycle);
        }
    }
}
