/*
 * Short skill state: on entry the server grants a barrier scaled by full combined health and the
 * patron buff, and restarts a timed buff, while the authority spawns a cast effect. After a fixed
 * 0.3 seconds, not scaled by attack speed, the authority returns to the main state; any interrupt
 * may cut it short.
 */
using EntityStates;
using RoR2;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    public class ArmorOfAgathys : BaseSkillState
    {
        public static float baseDuration = 0.3f;
        public static UnityEngine.GameObject castEffect;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_item_proc_iceRingSpear", gameObject);
            Util.PlaySound("Play_mage_shift_wall_build", gameObject);
            if (NetworkServer.active && healthComponent)
            {
                // With the patron buff the barrier is multiplied; for example, 200 combined health
                // gives 200 * fraction * patron multiplier, otherwise 200 * fraction.
                var patronMultiplier = characterBody.HasBuff(HexcasterBuffs.patronBuff)
                    ? HexcasterStaticValues.agathysPatronMultiplier
                    : 1f;
                healthComponent.AddBarrier(healthComponent.fullCombinedHealth
                    * HexcasterStaticValues.agathysBarrierFraction * patronMultiplier);
                // Clearing first leaves one timed stack with a fresh full duration instead of
                // adding a stack.
                characterBody.ClearTimedBuffs(HexcasterBuffs.agathysBuff);
                characterBody.AddTimedBuff(HexcasterBuffs.agathysBuff, HexcasterStaticValues.agathysDuration);
            }
            // The effect is spawned only by the authority and sent to the other clients by the
            // final true argument.
            if (isAuthority && castEffect)
            {
                EffectManager.SpawnEffect(castEffect, new EffectData
                {
                    origin = characterBody.corePosition,
                    scale = 4f
                }, true);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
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
} // namespace HexcasterMod.Survivors.Hexcaster.SkillStates
