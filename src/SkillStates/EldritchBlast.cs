/*
 * Fires one aimed projectile per activation, with its timing scaled by attack speed. The bolt
 * leaves at 42% of the duration, or on exit if the state ends sooner, and hasFired keeps it to a
 * single shot. Sound, muzzle flash and bloom play on every machine. Aiming and the projectile
 * spawn happen only on the authority.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Hexcaster's secondary — one eldritch bolt per tap.
    public class EldritchBlast : BaseSkillState
    {
        public static float baseDuration = 0.35f;
        public static float force = 600f;
        public static float recoil = 2f;

        private float duration;
        private bool hasFired;

        public override void OnEnter()
        {
            base.OnEnter();
            // At attack speed 2 the 0.35 s state lasts 0.175 s, and the bolt fires at about 0.074
            // s.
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
            Util.PlaySound("Play_voidman_m1_shoot", gameObject);

            if (HexcasterAssets.eldritchMuzzleEffect)
            {
                EffectManager.SimpleMuzzleFlash(HexcasterAssets.eldritchMuzzleEffect, gameObject, "Muzzle", false);
            }
            characterBody.AddSpreadBloom(1f);

            if (isAuthority)
            {
                var aimRay = GetAimRay();
                AddRecoil(-1f * recoil, -2f * recoil, -0.5f * recoil, 0.5f * recoil);

                // Converges on what the crosshair points at: world geometry or a precise hurtbox
                // within 200 units, otherwise the point 200 units down the aim ray.
                Vector3 aim = aimRay.GetPoint(200f);
                if (Physics.Raycast(aimRay, out var hit, 200f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
                {
                    aim = hit.point;
                }

                Vector3 origin = aimRay.origin;
                var muzzle = FindModelChild("Muzzle");
                if (muzzle) origin = muzzle.position;

                Vector3 direction = (aim - origin).normalized;
                // The muzzle sits off the camera ray, so the converged direction is distrusted in
                // two cases: the target is under 2 units away (squared distance 4), or the
                // direction is more than 60 degrees from the aim (dot below 0.5). In those cases
                // the raw aim direction is used.
                if ((aim - origin).sqrMagnitude < 4f || Vector3.Dot(direction, aimRay.direction) < 0.5f)
                {
                    direction = aimRay.direction;
                }

                FireBolt(origin, direction);
            }
        }

        private void FireBolt(Vector3 origin, Vector3 direction)
        {
            // The patron bolt is used only when the buff is up and its prefab exists; otherwise
            // the normal bolt fires.
            var prefab = characterBody.HasBuff(HexcasterBuffs.patronBuff) && HexcasterAssets.eldritchBlastPatronProjectilePrefab
                ? HexcasterAssets.eldritchBlastPatronProjectilePrefab
                : HexcasterAssets.eldritchBlastProjectilePrefab;

            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation(direction),
                owner = gameObject,
                damage = HexcasterStaticValues.eldritchBlastDamageCoefficient * damageStat,
                force = force,
                crit = RollCrit(),
                damageTypeOverride = DamageTypeCombo.GenericSecondary,
            });
        }

        public override void OnExit()
        {
            // Firing on exit means an interrupt before the timed point still spends the shot.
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
