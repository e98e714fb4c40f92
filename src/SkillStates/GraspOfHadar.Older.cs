/*
 * Fires one hitscan bullet partway through a short state; its length is baseDuration divided by
 * attack speed, the shot comes at 42% of that, and the authority returns to the main state at the
 * end. Only the authority builds the bullet, which carries the hex and pull modded damage types. A
 * hit callback launches the caster toward the first enemy hit that counts as too heavy. The patron
 * buff widens the bullet, and only world geometry then stops it, so it can pass through several
 * characters.
 */
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates {
    // An instant ranged shot that hexes what it hits, and flings the Hexcaster
    // toward the first heavy enemy it hits.
    public class GraspOfHadar : BaseSkillState
    {
        public static GameObject tracerEffect;
        public static GameObject hitEffect;
        public static float baseDuration = 0.4f;

        private float duration;
        private bool hasFired;

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: 0.4 seconds at attack speed 2 gives 0.2 seconds, with the shot at 0.084
            // seconds.
            duration = baseDuration / attackSpeedStat;
            characterBody.SetAimTimer(2f);
            // The clip is stretched over 1.4 times the state's duration, so it runs longer than
            // the state.
            PlayAnimation("LeftArm, Override", "ShootGun", "ShootGun.playbackRate", duration * 1.4f, 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasFired && fixedAge >= duration * 0.42f) Fire();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        private void Fire()
        {
            // OnExit also calls Fire, so this guard keeps the shot from going off twice.
            if (hasFired) return;
            hasFired = true;

            Util.PlaySound("Play_gravekeeper_attack2_shoot_singleChain", gameObject);
            characterBody.AddSpreadBloom(0.6f);
            // Sound and crosshair bloom play on every instance; only the authority builds and
            // fires the bullet.
            if (!isAuthority) return;

            Ray aimRay = GetAimRay();
            Transform muzzle = FindModelChild("Muzzle");
            TeamIndex team = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;
            // The callback captures this flag, so a patron bullet that passes through several
            // heavy enemies still pulls only once.
            bool pulledSelf = false;
            bool patron = characterBody.HasBuff(HexcasterBuffs.patronBuff);

            BulletAttack attack = new BulletAttack {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = damageStat * HexcasterStaticValues.graspDamageCoefficient,
                damageType = DamageTypeCombo.GenericSecondary,
                procCoefficient = 1f,
                force = 0f,
                isCrit = RollCrit(),
                maxDistance = HexcasterStaticValues.graspRange,
                radius = patron ? 2f : 1.2f,
                smartCollision = true,
                falloffModel = BulletAttack.FalloffModel.None,
                tracerEffectPrefab = tracerEffect,
                hitEffectPrefab = hitEffect,
                muzzleName = muzzle ? "Muzzle" : "",
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = patron ? LayerIndex.world.mask : LayerIndex.CommonMasks.bullet,
            };
            // Both modded damage types go on the bullet itself, so every target it hits receives
            // them.
            DamageAPI.AddModdedDamageType(attack, HexcasterDamageTypes.applyHex);
            DamageAPI.AddModdedDamageType(attack, HexcasterDamageTypes.graspPull);

            attack.hitCallback = delegate (BulletAttack b, ref BulletAttack.BulletHit hit) {
                // The default callback still deals damage and spawns effects; its return value is
                // passed back unchanged, and BulletAttack uses it to decide whether to stop.
                bool ret = BulletAttack.defaultHitCallback(b, ref hit);
                CharacterBody body = hit.hitHurtBox && hit.hitHurtBox.healthComponent ? hit.hitHurtBox.healthComponent.body : null;
                if (!pulledSelf && body && body.teamComponent && body.teamComponent.teamIndex != team && IsTooHeavy(body)) {
                    pulledSelf = true;
                    PullSelfTo(body.corePosition);
                }
                return ret;
            };
            attack.Fire();
        }

        public static bool IsTooHeavy(CharacterBody body)
        {
            // Champions count as heavy, and so do bodies with neither a character motor nor a
            // rigidbody.
            return body.isChampion || (!body.characterMotor && !body.GetComponent<Rigidbody>());
        }

        private void PullSelfTo(Vector3 position)
        {
            if (!characterMotor) return;
            Vector3 toward = position - characterBody.corePosition;
            float distance = toward.magnitude;
            // Targets closer than 4.5 units give no pull.
            if (distance < 4.5f) return;

            Vector3 dir = toward / distance;
            // Speed is 2.5 per unit of distance, capped at 45: a target 10 units away gives 25,
            // and one 18 or more away gives 45, plus 6 upward.
            float speed = Mathf.Min(45f, distance * 2.5f);
            // Ungrounding first lets the upward part of the new velocity take effect.
            characterMotor.Motor.ForceUnground();
            characterMotor.velocity = dir * speed + Vector3.up * 6f;
        }

        public override void OnExit()
        {
            // If the state is cut short before the 42% mark, the shot still fires on the way out.
            if (!hasFired) Fire();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
