/*
 * Casts a short skill that plays a throw gesture. Once, at 20% of its attack-speed-scaled
 * duration, it plays a sound and, on the server only, gives the caster the Hadar buff for
 * hadarDuration and activates a HadarTendrilController, adding one if none exists. Only the
 * authority ends the state.
 */
using EntityStates;
using HexcasterMod.Survivors.Hexcaster.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    public class ArmsOfHadar : BaseSkillState
    {
        public static float baseDuration = 0.5f;
        public static float firePercentTime = 0.2f;

        private float duration;
        private bool hasFired;

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: at attack speed 2 the state lasts 0.25 s and fires at 0.05 s.
            duration = baseDuration / attackSpeedStat;

            // Gesture, Override layer + ThrowBomb anim
            characterBody.SetAimTimer(2f);
            PlayAnimation("Gesture, Override", "ThrowBomb", "ThrowBomb.playbackRate", duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasFired && fixedAge >= duration * firePercentTime)
            {
                Fire();
            }
            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        private void Fire()
        {
            hasFired = true;
            Util.PlaySound("HenryBombExplosion", gameObject);

            if (NetworkServer.active)
            {
                // apply the Hadar buff
                characterBody.AddTimedBuff(HexcasterBuffs.hadarBuff, HexcasterStaticValues.hadarDuration);

                // tendril visual on a dedicated controller
                var controller = gameObject.GetComponent<HadarTendrilController>();
                if (!controller) controller = gameObject.AddComponent<HadarTendrilController>();
                controller.Activate();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only states at PrioritySkill or higher can interrupt this cast.
            return InterruptPriority.PrioritySkill;
        }
    }
}
