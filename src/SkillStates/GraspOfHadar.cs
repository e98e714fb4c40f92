/*
 * Fires a single hitscan chain along the aim ray. It tags everything it hits with the hex and pull
 * damage types and drags the caster toward the first heavy enemy struck. Timing, the once-only
 * Fire and firing on exit work as in the other bolt states. Only the authority builds and fires
 * the bullet. The hit callback runs the default handling first, then tests each struck enemy with
 * IsTooHeavy and calls PullSelfTo at most once per shot.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Hexcaster's grasp — a chain bolt that hexes and pulls what it hits.
    // A foe too heavy to move drags the caster to it instead.
    // Patron: a wider bolt that passes through enemies and stops only at the world.
    public class GraspOfHadar : BaseSkillState
    {
        public static float baseDuration = 0.40f;
        public static GameObject tracerEffect;
        public static GameObject hitEffect;

        private float duration;
        private bool hasFired;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            characterBody.SetAimTimer(2f);
            PlayAnimation("LeftArm, Override", "ShootGun", "ShootGun.playbackRate", duration * 1.4f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasFired && fixedAge >= duration * 0.42f)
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
            if (hasFired) return;
            hasFired = true;
            Util.PlaySound("Play_gravekeeper_attack2_shoot_singleChain", gameObject);
            characterBody.AddSpreadBloom(0.6f);

            if (!isAuthority) return;

            var aimRay = GetAimRay();
            var muzzle = FindModelChild("Muzzle");

            // Falls back to the player team when there is no team component, so the enemy check in
            // the callback always has a team to compare against.
            var team = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;
            // Captured by the hit callback, so a patron shot passing through several heavy foes
            // pulls the caster only toward the first.
            bool pulledSelf = false;

            bool patron = characterBody.HasBuff(HexcasterBuffs.patronBuff);
            // The patron form widens the bullet radius from 1.2 to 2 and stops it only on world
            // geometry, so it passes through bodies. The normal shot stops at the first thing on
            // the bullet mask.
            var bullet = new BulletAttack
            {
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
            DamageAPI.AddModdedDamageType(bullet, HexcasterDamageTypes.applyHex);
            DamageAPI.AddModdedDamageType(bullet, HexcasterDamageTypes.graspPull);
            bullet.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit hit) =>
            {
                // Damage and effects from the default handler are applied before the pull check,
                // and its result is returned unchanged.
                bool result = BulletAttack.defaultHitCallback(b, ref hit);
                var body = hit.hitHurtBox && hit.hitHurtBox.healthComponent ? hit.hitHurtBox.healthComponent.body : null;
                if (!pulledSelf && body && body.teamComponent && body.teamComponent.teamIndex != team
                    && IsTooHeavy(body))
                {
                    pulledSelf = true;
                    PullSelfTo(body.corePosition);
                }
                return result;
            };
            bullet.Fire();
        }

        public static bool IsTooHeavy(CharacterBody body)
        {
            // Champions count as too heavy, as does any body with neither a character motor nor a
            // rigidbody.
            return body.isChampion || (!body.characterMotor && !body.GetComponent<Rigidbody>());
        }

        private void PullSelfTo(Vector3 position)
        {
            if (!characterMotor) return;

            var offset = position - characterBody.corePosition;
            float distance = offset.magnitude;
            // No pull happens within 4.5 units. Speed is 2.5 per unit of distance, capped at 45:
            // at 10 units it is 25, and from 18 units on it is 45.
            if (distance < 4.5f) return;

            var dir = offset / distance;
            float speed = Mathf.Min(HexcasterStaticValues.graspSelfSpeed, distance * 2.5f);
            // Ungrounding lets the motor take the new velocity, including the 6-unit upward lift,
            // instead of holding to the floor.
            characterMotor.Motor.ForceUnground();
            characterMotor.velocity = dir * speed + Vector3.up * 6f;
        }

        public override void OnExit()
        {
            if (!hasFired)
            {
                Fire();
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
