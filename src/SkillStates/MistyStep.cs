/*
 * Runs a short blink for the body's authority. On entry it hides the model, disables hurtboxes,
 * and either swaps places with an owned, living specter near the crosshair or starts a straight
 * glide along the aim. FixedUpdate drives the glide through root motion until duration elapses,
 * then returns to the main state. OnExit undoes the hiding, fires the patron cut from the start
 * point to the end point when the buff is up, and hands back part of the speed as velocity. The
 * swapped flag tells every later step whether a glide happened.
 */
using EntityStates;
using HexcasterMod.Survivors.Hexcaster.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Utility: a quick blink. Reaching an owned specter swaps places, otherwise it carries you
    // a fixed short distance. While the patron buff is active, the blink also cuts along its path.
    public class MistyStep : BaseSkillState
    {
        public static float duration = 0.2f;
        public static GameObject blinkEffect;
        public static GameObject stepEffect;

        /// <summary>
        /// Aim direction captured once on entry; the glide, the exit velocity and the puff rotation
        /// all reuse it, so turning mid-blink changes nothing.
        /// </summary>
        private Vector3 direction;
        private float speed;
        /// <summary>
        /// Set only by TrySwapWithSpecter; when true, the unground, the glide and the exit momentum
        /// are all skipped.
        /// </summary>
        private bool swapped;
        /// <summary>
        /// Core position at entry, the start of the patron cut's line.
        /// </summary>
        private Vector3 startCore;
        private CharacterModel characterModel;
        private HurtBoxGroup hurtBoxGroup;

        /// <summary>
        /// Static, so it counts cuts from every instance, and only cuts that pass the 0.5-unit
        /// length check.
        /// </summary>
        public static int patronCuts;

        public override void OnEnter()
        {
            base.OnEnter();

            direction = inputBank ? inputBank.aimDirection : characterDirection.forward;
            direction.Normalize();
            startCore = characterBody.corePosition;

            // Speed covers mistyStepDistance over duration, scaled by move speed over 7: a
            // distance of 10 in 0.2 s gives 50 units per second at move speed 7, and 100 at move
            // speed 14, covering twice the distance.
            speed = HexcasterStaticValues.mistyStepDistance / duration * (moveSpeedStat / 7f);

            Util.PlaySound("Play_voidman_shift_start", gameObject);
            SpawnPuff();

            Transform modelTransform = GetModelTransform();
            if (modelTransform)
            {
                characterModel = modelTransform.GetComponent<CharacterModel>();
                hurtBoxGroup = modelTransform.GetComponent<HurtBoxGroup>();
            }
            // Each increment is undone in OnExit, so the pairs must stay matched; they are
            // counters, so other sources hiding the model or hurtboxes are not overwritten.
            if (characterModel) characterModel.invisibilityCount++;
            if (hurtBoxGroup) hurtBoxGroup.hurtBoxesDeactivatorCounter++;

            // Only the authority searches and moves its own body; the specter itself is moved only
            // where NetworkServer is active.
            if (isAuthority) TrySwapWithSpecter();

            // Ungrounding lets the glide leave the floor; a swap teleports instead, so it skips
            // this.
            if (!swapped && characterMotor) characterMotor.Motor.ForceUnground(0.1f);
        }

        // Swap places with an owned specter in view: take its ground, send it to your old spot.
        private void TrySwapWithSpecter()
        {
            HexcasterMod.Survivors.Hexcaster.Components.PatronController controller =
                GetComponent<HexcasterMod.Survivors.Hexcaster.Components.PatronController>();
            if (!controller || !inputBank) return;

            var aimRay = GetAimRay();
            // Looks for own-team hurtboxes within 60 units and 12 degrees of the aim ray with line
            // of sight, sorted by angle so the one closest to the crosshair is tried first.
            var search = new BullseyeSearch
            {
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                maxDistanceFilter = HexcasterStaticValues.mistySwapRange,
                maxAngleFilter = HexcasterStaticValues.mistySwapAngle,
                teamMaskFilter = TeamMask.none,
                sortMode = BullseyeSearch.SortMode.Angle,
                filterByLoS = true
            };
            // The filter starts as none, so this makes the caster's team the only one searched.
            search.teamMaskFilter.AddTeam(GetTeam());
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);

            foreach (HurtBox hurtBox in search.GetResults())
            {
                CharacterBody body = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
                // The first owned, living specter wins and the loop breaks, so at most one swap
                // happens.
                if (controller.OwnsSpecter(body) && body.healthComponent.alive)
                {
                    Vector3 oldFoot = characterBody.footPosition;
                    Vector3 newFoot = body.footPosition;
                    // Zeroed so the caster carries no momentum out of the new spot.
                    if (characterMotor) characterMotor.velocity = Vector3.zero;
                    TeleportHelper.TeleportBody(characterBody, newFoot);
                    if (NetworkServer.active) TeleportHelper.TeleportBody(body, oldFoot);
                    if (blinkEffect)
                        EffectManager.SpawnEffect(blinkEffect, new EffectData { origin = body.corePosition, rotation = Quaternion.identity }, true);
                    swapped = true;
                    break;
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Zeroing velocity each tick and adding root motion moves the body exactly speed ×
            // fixedDeltaTime per tick, free of gravity and earlier momentum.
            if (!swapped && characterMotor && characterDirection)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion += direction * speed * Time.fixedDeltaTime;
            }

            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            Util.PlaySound("Play_voidman_shift_end", gameObject);
            SpawnPuff();

            if (characterModel) characterModel.invisibilityCount--;
            if (hurtBoxGroup) hurtBoxGroup.hurtBoxesDeactivatorCounter--;

            // The cut checks the patron buff at exit time, not at entry.
            if (isAuthority && characterBody.HasBuff(HexcasterBuffs.patronBuff))
                PatronCut();

            // Keep some of the momentum when nothing was swapped.
            if (isAuthority && characterMotor && !swapped)
                characterMotor.velocity = direction * moveSpeedStat * 1.5f;

            base.OnExit();
        }

        private void PatronCut()
        {
            // After a swap the end point is the specter's old spot, so the cut runs along the swap
            // line.
            Vector3 from = startCore;
            Vector3 to = characterBody.corePosition;
            float distance = Vector3.Distance(from, to);
            // Cuts shorter than half a unit are skipped, which also keeps the division below from
            // using a zero length.
            if (distance < 0.5f) return;
            patronCuts++;

            // One zero-spread bullet of radius mistyCutWidth, reaching mistyCutWidth past the end
            // point, sweeps the path with full proc and the hex type added below.
            var bullet = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = from,
                aimVector = (to - from) / distance,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = damageStat * HexcasterStaticValues.mistyCutDamageCoefficient,
                damageType = DamageTypeCombo.GenericUtility,
                procCoefficient = 1f,
                force = 600f,
                isCrit = RollCrit(),
                maxDistance = distance + HexcasterStaticValues.mistyCutWidth,
                radius = HexcasterStaticValues.mistyCutWidth,
                smartCollision = true,
                falloffModel = BulletAttack.FalloffModel.None,
                hitEffectPrefab = HexcasterAssets.swordHitImpactEffect,
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = default(LayerMask)
            };
            R2API.DamageAPI.AddModdedDamageType(bullet, HexcasterDamageTypes.applyHex);
            bullet.Fire();

            if (blinkEffect)
            {
                // One effect every 4 units from the start: a 10-unit cut gets effects at 0, 4 and
                // 8, and the end point is only included when the distance is a multiple of 4.
                for (float d = 0f; d <= distance; d += 4f)
                    EffectManager.SpawnEffect(blinkEffect, new EffectData { origin = Vector3.Lerp(from, to, d / distance), rotation = Quaternion.identity }, true);
            }
            Util.PlaySound("Play_merc_sword_swing", gameObject);
        }

        private void SpawnPuff()
        {
            // stepEffect is preferred and blinkEffect is the fallback; the false transmit flag
            // keeps the puff local, while the swap and cut effects are sent to everyone.
            GameObject effect = stepEffect ? stepEffect : blinkEffect;
            if (!effect || !characterBody) return;
            EffectManager.SpawnEffect(effect,
                new EffectData { origin = characterBody.corePosition, rotation = Util.QuaternionSafeLookRotation(direction) },
                false);
        }

        /// <summary>
        /// Only interrupts of Death priority can cut the blink short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }
}
