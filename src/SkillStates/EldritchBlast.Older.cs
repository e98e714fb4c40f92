/*
 * Fires one eldritch-blast projectile toward whatever the crosshair hits, plus extra side bolts
 * while the caster has the patron buff. OnEnter scales the duration by attack speed and starts the
 * arm animation. FixedUpdate fires once 42% of the duration has passed and hands back to the main
 * state at the end. OnExit fires if the state is left before that point, and the hasFired guard in
 * Fire makes every entry shoot exactly once.
 */
using EntityStates;
using HexcasterMod.Survivors.Hexcaster;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Secondary: fires the actual magic toward the aim point (with the Patron of the Damned's extra
    // spread blasts).
    public class EldritchBlast : BaseSkillState
    {
        public static float baseDuration = 0.5f;
        public static float force = 600f;
        public static float recoil = 2f;

        private float duration;
        private bool hasFired;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            characterBody.SetAimTimer(2f);
            // The animation is given 1.4 times the state's length, so it keeps playing after the
            // state has ended.
            PlayAnimation("LeftArm, Override", "ShootGun", "ShootGun.playbackRate", duration * 1.4f);
        }

        private void Fire()
        {
            if (hasFired) { return; }
            hasFired = true;

            Util.PlaySound("HenryShootPistol", gameObject);
            characterBody.AddSpreadBloom(1f);

            if (isAuthority)
            {
                Ray aimRay = GetAimRay();
                AddRecoil(-1f * recoil, -2f * recoil, -0.5f * recoil, 0.5f * recoil);

                // The default aim point is 200 units down the aim ray. A hit on world or precise
                // entity colliders pulls it in to the hit point, so a bolt leaving the muzzle
                // converges on what the crosshair covers.
                Vector3 targetPoint = aimRay.GetPoint(200f);
                if (Physics.Raycast(aimRay, out RaycastHit hit, 200f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
                {
                    targetPoint = hit.point;
                }

                Vector3 origin = aimRay.origin;
                Transform muzzle = FindModelChild("Muzzle");
                if (muzzle)
                {
                    origin = muzzle.position;
                }

                Vector3 direction = (targetPoint - origin).normalized;
                // Never fire backwards / sideways if the geometry is weird
                if ((targetPoint - origin).sqrMagnitude < 4f || Vector3.Dot(direction, aimRay.direction) < 0.5f)
                {
                    direction = aimRay.direction;
                }

                FireBolt(origin, direction);

                // Patron of the Damned: extra spread blasts (split count lives alongside the other numbers)
                if (characterBody.HasBuff(HexcasterBuffs.patronBuff))
                {
                    int extras = HexcasterStaticValues.patronExtraBlastBeams;
                    for (int i = 0; i < extras; i++)
                    {
                        // Extra bolts alternate sides and widen with every pair: i = 0, 1, 2, 3
                        // give +10, -10, +20 and -20 degrees, rotated about world up.
                        float spread = (i % 2 == 0 ? 1f : -1f) * 10f * (1 + i / 2);
                        Vector3 lateral = Quaternion.AngleAxis(spread, Vector3.up) * direction;
                        FireBolt(origin, lateral);
                    }
                }
            }
        }

        private void FireBolt(Vector3 origin, Vector3 direction)
        {
            // Every bolt, the main one and each extra, carries the full coefficient times
            // damageStat and makes its own crit roll.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = HexcasterAssets.eldritchBlastProjectilePrefab,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation(direction),
                owner = gameObject,
                damage = HexcasterStaticValues.eldritchBlastDamageCoefficient * damageStat,
                force = force,
                crit = RollCrit(),
                damageTypeOverride = DamageTypeCombo.GenericSecondary
            });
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

        public override void OnExit()
        {
            // Leaving before the fire time still fires, so an interruption never loses the shot.
            if (!hasFired) { Fire(); }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
