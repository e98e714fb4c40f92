/*
 * Gives the caster a barrier sized from its full combined health, restarts the armor buff and
 * shows a cast effect, then returns control after a short fixed time. The barrier and buff are
 * applied on the server only. The effect is spawned by the authority client and sent over the
 * network.
 */
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Hexcaster's shield — barrier on cast, no projectile.
    public class ArmorOfAgathys : BaseSkillState
    {
        public static float baseDuration = 0.30f;
        public static GameObject castEffect;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_item_proc_iceRingSpear", gameObject);
            Util.PlaySound("Play_mage_shift_wall_build", gameObject);

            if (NetworkServer.active && healthComponent)
            {
                // With the patron buff the barrier is scaled by its multiplier. Without it the
                // multiplier is 1, so the barrier is full combined health times the configured
                // fraction.
                float mult = characterBody.HasBuff(HexcasterBuffs.patronBuff) ? HexcasterStaticValues.agathysPatronMultiplier : 1f;
                healthComponent.AddBarrier(healthComponent.fullCombinedHealth * HexcasterStaticValues.agathysBarrierFraction * mult);
                // Clearing first means a recast leaves one fresh timer rather than adding to any
                // timed copy still running.
                characterBody.ClearTimedBuffs(HexcasterBuffs.agathysBuff);
                characterBody.AddTimedBuff(HexcasterBuffs.agathysBuff, HexcasterStaticValues.agathysDuration);
            }

            if (isAuthority && castEffect)
            {
                EffectManager.SpawnEffect(castEffect, new EffectData
                {
                    origin = characterBody.corePosition,
                    scale = 4f,
                }, true);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // baseDuration is not divided by attack speed, so this state always lasts 0.30 s.
            if (fixedAge >= baseDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }
    }
}
