/*
 * Runs a timed cast whose length shrinks with attack speed. Fire runs once, at 42% of the duration
 * or from OnExit if the state ends earlier, guarded by hasFired. Sounds and spread bloom play on
 * every instance; projectiles are fired only by the authority and only when the prefab exists.
 * FindTargets supplies the bolt targets, which the bolts cycle through.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    /// <summary>
    /// Fires a spread of bolts in a cone; each bolt is given one of the nearby foes as its
    /// target, hexed foes first. An interrupted cast still fires.
    /// </summary>
    public class EldritchStorm : BaseSkillState
    {
        public static float baseDuration = 0.45f;
        public static float spreadAngle = 30f;

        private float duration;
        private bool hasFired;

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: attack speed 1.5 gives 0.45 / 1.5 = 0.3 seconds, with firing at 0.126
            // seconds.
            duration = baseDuration / attackSpeedStat;
            characterBody.SetAimTimer(2f);
            // The animation is given 1.4 times the state's duration.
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

        void Fire()
        {
            if (hasFired)
            {
                return;
            }
            // The flag is set before the authority check, so non-authority instances also count as
            // fired and OnExit does not call again.
            hasFired = true;
            Util.PlaySound("Play_lunar_wisp_attack1_shoot", gameObject);
            Util.PlaySound("HenryShootPistol", gameObject);
            characterBody.AddSpreadBloom(1.5f);
            if (!isAuthority || !HexcasterAssets.eldritchStormProjectilePrefab)
            {
                return;
            }
            var aimRay = GetAimRay();
            AddRecoil(-1f, -2f, -0.5f, 0.5f);
            var muzzle = FindModelChild("Muzzle");
            // Falls back to the aim ray's origin when the model has no Muzzle child.
            var origin = muzzle ? muzzle.position : aimRay.origin;
            var bolts = characterBody.HasBuff(HexcasterBuffs.patronBuff)
                ? HexcasterStaticValues.stormPatronBolts
                : HexcasterStaticValues.stormBolts;
            var targets = FindTargets(aimRay);
            for (int i = 0; i < bolts; i++)
            {
                // Targets are reused cyclically: 5 bolts and 2 targets give 0, 1, 0, 1, 0; with no
                // targets every bolt gets a null target.
                var target = targets.Count > 0 ? targets[i % targets.Count] : null;
                // The deviation from the aim direction ranges from 9 degrees (0.3 * 30) to 30
                // degrees; crit is rolled separately for each bolt.
                var direction = Util.ApplySpread(aimRay.direction, spreadAngle * 0.3f, spreadAngle, 1f, 1f);
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = HexcasterAssets.eldritchStormProjectilePrefab,
                    position = origin,
                    rotation = Util.QuaternionSafeLookRotation(direction),
                    owner = gameObject,
                    damage = HexcasterStaticValues.stormDamageCoefficient * damageStat,
                    force = 100f,
                    crit = RollCrit(),
                    damageTypeOverride = DamageTypeCombo.GenericSecondary,
                    target = target ? target.gameObject : null
                });
            }
        }

        /// <summary>Up to 8 distinct, line-of-sight foes: hexed foes first, the rest
        /// in aim order.</summary>
        List<HurtBox> FindTargets(Ray aimRay)
        {
            // Candidates lie within 45 units and 45 degrees of the aim ray and are ordered by
            // angle to it.
            var search = new BullseyeSearch
            {
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                maxDistanceFilter = 45f,
                maxAngleFilter = 45f,
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                sortMode = BullseyeSearch.SortMode.Angle,
                filterByLoS = true
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            var hexed = new List<HurtBox>();
            var others = new List<HurtBox>();
            // A body can have several hurt boxes; HashSet.Add returns false for a repeat health
            // component, so each foe is kept once.
            var seen = new HashSet<HealthComponent>();
            foreach (var hurtBox in search.GetResults())
            {
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive
                    || !seen.Add(hurtBox.healthComponent))
                {
                    continue;
                }
                if (hurtBox.healthComponent.body && hurtBox.healthComponent.body.HasBuff(HexcasterBuffs.hexDebuff))
                {
                    hexed.Add(hurtBox);
                }
                else
                {
                    others.Add(hurtBox);
                }
            }
            // The hexed list then holds hexed foes followed by the rest, each group keeping its
            // angle order.
            hexed.AddRange(others);
            if (hexed.Count > 8)
            {
                // Example: 3 hexed and 7 other foes give 10 entries; the last two of the others
                // are dropped.
                hexed.RemoveRange(8, hexed.Count - 8);
            }
            return hexed;
        }

        public override void OnExit()
        {
            if (!hasFired)
            {
                Fire(); // interrupted cast still fires
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts of PrioritySkill or higher can end the cast early.
            return InterruptPriority.PrioritySkill;
        }
    }
} // namespace HexcasterMod.Survivors.Hexcaster.SkillStates
