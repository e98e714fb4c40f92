/*
 * Fires a volley of bolts at once and gives each bolt a target picked from foes in a cone ahead of
 * the aim. FixedUpdate and OnExit share the same once-only Fire, timed at 42% of the
 * attack-speed-scaled duration. FindTargets builds a list with hexed foes first. Fire hands out
 * that list round-robin, so every listed foe gets one bolt before any foe gets a second. Only the
 * authority spawns projectiles, while sound, flash and bloom run everywhere.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Hexcaster's M2 — a flurry of eldritch bolts.
    public class EldritchStorm : BaseSkillState
    {
        public static float baseDuration = 0.45f;
        public static float spreadAngle = 30f;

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
            Util.PlaySound("Play_lunar_wisp_attack1_shoot_bullet", gameObject);
            Util.PlaySound("Play_voidman_m1_shoot", gameObject);

            if (HexcasterAssets.eldritchMuzzleEffect)
            {
                EffectManager.SimpleMuzzleFlash(HexcasterAssets.eldritchMuzzleEffect, gameObject, "Muzzle", false);
            }
            characterBody.AddSpreadBloom(1.5f);

            // With no storm prefab loaded, the authority fires nothing, although the effects above
            // have already played.
            if (!isAuthority || !HexcasterAssets.eldritchStormProjectilePrefab) return;

            var aimRay = GetAimRay();
            AddRecoil(-1f, -2f, -0.5f, 0.5f);

            var muzzle = FindModelChild("Muzzle");
            var origin = muzzle ? muzzle.position : aimRay.origin;

            int bolts = characterBody.HasBuff(HexcasterBuffs.patronBuff)
                ? HexcasterStaticValues.stormPatronBolts
                : HexcasterStaticValues.stormBolts;
            var targets = FindTargets(aimRay);

            for (int i = 0; i < bolts; i++)
            {
                // With 3 targets and 5 bolts, bolts 0 to 4 go to targets 0, 1, 2, 0, 1. When no
                // foe is found, every bolt's target is null.
                HurtBox target = targets.Count > 0 ? targets[i % targets.Count] : null;
                // Each bolt gets its own random deviation of 9 to 30 degrees from the aim
                // (spreadAngle * 0.30 up to spreadAngle), so the volley fans out even when every
                // bolt shares one target.
                Vector3 direction = Util.ApplySpread(aimRay.direction, spreadAngle * 0.30f, spreadAngle, 1f, 1f, 0f, 0f);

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
                    target = target ? target.gameObject : null,
                });
            }
        }

        private List<HurtBox> FindTargets(Ray aimRay)
        {
            // Searches up to 45 units and 45 degrees around the aim for enemy-team hurtboxes in
            // line of sight. Results are sorted by angle, so foes nearest the crosshair come
            // first.
            var search = new BullseyeSearch
            {
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                maxDistanceFilter = 45f,
                maxAngleFilter = 45f,
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                sortMode = BullseyeSearch.SortMode.Angle,
                filterByLoS = true,
            };
            search.RefreshCandidates();
            // Drops the caster's own hurtboxes from the candidates.
            search.FilterOutGameObject(gameObject);

            var hexed = new List<HurtBox>();
            var others = new List<HurtBox>();
            var seen = new HashSet<HealthComponent>();
            foreach (var hurtBox in search.GetResults())
            {
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                // A body can have several hurtboxes. The set keeps only the first one per health
                // component, so no foe is listed twice.
                if (!seen.Add(hurtBox.healthComponent)) continue;

                if (hurtBox.healthComponent.body && hurtBox.healthComponent.body.HasBuff(HexcasterBuffs.hexDebuff))
                {
                    hexed.Add(hurtBox);
                }
                else
                {
                    others.Add(hurtBox);
                }
            }

            // Hexed foes come before unhexed ones, and each group keeps its angle order. The
            // combined list is then cut to at most 8 entries.
            hexed.AddRange(others);
            if (hexed.Count > 8)
            {
                hexed.RemoveRange(8, hexed.Count - 8);
            }
            return hexed;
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
