/*
 * Detonates a blast centred on the caster that damages and hexes every enemy in range, then gives
 * the caster Cursebrand and starts the wither. Radius, damage, brand duration and wither strength
 * depend on whether the patron buff is up and on the Scepter flag, which a subclass overrides. The
 * blast and hit markers come from the authority. The buff and the CurseWither component are
 * handled on the server. Fire is reached once, at firePercentTime of the attack-speed-scaled
 * duration.
 */
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Hexcaster's special — a blast around the caster that hexes every foe in range,
    // then brands the caster with Cursebrand and starts the wither.
    public class HexbladesCurse : BaseSkillState
    {
        public static float baseDuration = 0.55f;
        public static float firePercentTime = 0.35f;
        public static GameObject eruptionEffect;
        public static GameObject markEffect;
        public static GameObject coreEffect;

        /// <summary>
        /// Checked wherever the upgraded cast differs from this one; always false here.
        /// </summary>
        protected virtual bool Scepter => false;

        private float duration;
        private bool hasFired;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            characterBody.SetAimTimer(2f);
            PlayAnimation("Gesture, Override", "ThrowBomb", "ThrowBomb.playbackRate", duration);
            Util.PlaySound("Play_imp_overlord_teleport_end", gameObject);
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
            Util.PlaySound("Play_voidman_m2_explode", gameObject);

            // The multipliers stack: with both patron and Scepter, the radius is curseRadius times
            // both; each multiplier is 1 when absent.
            bool patron = characterBody.HasBuff(HexcasterBuffs.patronBuff);
            float radius = HexcasterStaticValues.curseRadius
                * (patron ? HexcasterStaticValues.cursePatronRadiusMultiplier : 1f)
                * (Scepter ? HexcasterStaticValues.scepterRadiusMultiplier : 1f);

            if (isAuthority)
            {
                // NeverHitSelf keeps the caster out of its own blast. With no falloff, every foe
                // inside the radius takes full damage plus the 400 upward bonus force.
                var blast = new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = teamComponent ? teamComponent.teamIndex : TeamIndex.Player,
                    position = characterBody.corePosition,
                    radius = radius,
                    falloffModel = BlastAttack.FalloffModel.None,
                    baseDamage = damageStat * HexcasterStaticValues.curseDamageCoefficient
                        * (Scepter ? HexcasterStaticValues.scepterDamageMultiplier : 1f),
                    baseForce = 600f,
                    bonusForce = Vector3.up * 400f,
                    crit = RollCrit(),
                    procCoefficient = 1f,
                    damageType = DamageTypeCombo.GenericSpecial,
                    damageColorIndex = DamageColorIndex.Default,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                };
                DamageAPI.AddModdedDamageType(blast, HexcasterDamageTypes.applyHex);
                var result = blast.Fire();

                // At most 12 markers are shown. The counter also advances for entries without a
                // hurtbox, so those entries use up part of the 12.
                if (markEffect && result.hitPoints != null)
                {
                    int shown = 0;
                    foreach (var hit in result.hitPoints)
                    {
                        if (shown++ >= 12) break;
                        if (hit.hurtBox)
                        {
                            EffectManager.SpawnEffect(markEffect, new EffectData
                            {
                                origin = hit.hurtBox.transform.position,
                                scale = 1.5f,
                            }, true);
                        }
                    }
                }
            }

            // The visuals use the blast's radius: the eruption at the feet is scaled to the full
            // radius, the core effect to 40% of it.
            SpawnVisuals(radius);

            if (NetworkServer.active)
            {
                // A Scepter cast brands for the Scepter's duration.
                characterBody.AddTimedBuff(HexcasterBuffs.cursebrandBuff,
                    Scepter ? HexcasterStaticValues.scepterCursebrandDuration : HexcasterStaticValues.curseBrandDuration);
                // An existing component is reused, so repeated casts call Activate on one instance
                // rather than adding more.
                var wither = gameObject.GetComponent<Hexcaster.Components.CurseWither>();
                if (!wither)
                {
                    wither = gameObject.AddComponent<Hexcaster.Components.CurseWither>();
                }
                // Wither strength stacks the same way: patron and Scepter multipliers multiply,
                // and each is 1 when absent.
                float witherMult = (patron ? HexcasterStaticValues.cursePatronWitherMultiplier : 1f)
                    * (Scepter ? HexcasterStaticValues.scepterWitherMultiplier : 1f);
                wither.Activate(witherMult);
            }
        }

        private void SpawnVisuals(float radius)
        {
            if (isAuthority && eruptionEffect)
            {
                EffectManager.SpawnEffect(eruptionEffect, new EffectData
                {
                    origin = characterBody.footPosition,
                    scale = radius,
                }, true);
            }

            if (isAuthority && coreEffect)
            {
                EffectManager.SpawnEffect(coreEffect, new EffectData
                {
                    origin = characterBody.corePosition,
                    scale = radius * 0.4f,
                }, true);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
