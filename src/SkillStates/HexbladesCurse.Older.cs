/*
 * Sets off a point-blank blast that damages and hexes everything within curseRadius around the
 * caster. It then puts a timed cursebrand buff on the caster and turns on its CurseWither
 * component. FixedUpdate calls Fire once 35% of the attack-speed-scaled duration has passed and
 * returns to the main state at the end; if the state ends before that point, Fire never runs.
 * Inside Fire, the blast, the per-target markers and the eruption run only on the authority, while
 * the buff and component changes run only on the server.
 */
using EntityStates;
using HexcasterMod.Survivors.Hexcaster;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Special: a cast that erupts around the caster and hexes every nearby hurtbox, then brands the
    // caster with the cursebrand buff. The blast effect is the big burst.
    public class HexbladesCurse : BaseSkillState
    {
        public static float baseDuration = 0.55f;
        public static float firePercentTime = 0.35f;
        /// <summary>
        /// These prefabs are static, so all instances share them; each effect is skipped while its
        /// prefab is null.
        /// </summary>
        public static GameObject eruptionEffect;
        public static GameObject markEffect;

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
            Util.PlaySound("HenryBombExplosion", gameObject);

            float radius = HexcasterStaticValues.curseRadius;

            if (isAuthority)
            {
                var attack = new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = teamComponent ? teamComponent.teamIndex : TeamIndex.Player,
                    position = characterBody.corePosition,
                    radius = radius,
                    falloffModel = BlastAttack.FalloffModel.None,
                    baseDamage = damageStat * HexcasterStaticValues.curseDamageCoefficient,
                    baseForce = 600f,
                    bonusForce = Vector3.up * 400f,
                    crit = RollCrit(),
                    procCoefficient = 1f,
                    damageType = DamageTypeCombo.GenericSpecial,
                    damageColorIndex = DamageColorIndex.Default,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                };
                // Tags every hit of this blast with applyHex; this is how the blast hexes what it
                // strikes.
                DamageAPI.AddModdedDamageType(attack, HexcasterDamageTypes.applyHex);
                BlastAttack.Result result = attack.Fire();

                // spread a brand marker on (up to) a dozen of the struck targets for readability
                if (markEffect && result.hitPoints != null)
                {
                    int spawned = 0;
                    foreach (BlastAttack.HitPoint point in result.hitPoints)
                    {
                        // At most the first 12 hit points are walked. The counter goes up before
                        // the hurtBox check, so an entry without a hurtBox still uses one of the
                        // 12.
                        if (spawned++ >= 12) { break; }
                        if (!point.hurtBox) { continue; }
                        EffectManager.SpawnEffect(markEffect, new EffectData
                        {
                            origin = point.hurtBox.transform.position,
                            scale = 1.5f
                        }, true);
                    }
                }
            }

            // the big eruption at our feet
            if (isAuthority && eruptionEffect)
            {
                EffectManager.SpawnEffect(eruptionEffect, new EffectData
                {
                    origin = characterBody.footPosition,
                    scale = radius
                }, true);
            }

            // brand us with the cursebrand buff and stand the wither ticker up
            if (NetworkServer.active)
            {
                characterBody.AddTimedBuff(HexcasterBuffs.cursebrandBuff, HexcasterStaticValues.curseBrandDuration);

                // The component is added on the first cast and reused afterwards, so repeated
                // casts call Activate on the same instance.
                var wither = gameObject.GetComponent<Components.CurseWither>();
                if (!wither)
                {
                    wither = gameObject.AddComponent<Components.CurseWither>();
                }
                wither.Activate();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
