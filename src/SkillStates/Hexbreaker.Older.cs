/*
 * Sets up one step of a three-step melee combo from swingIndex, then hands over to the base melee
 * OnEnter. Steps 0 and 1 are short punches on the punch hitbox group, with a small step toward the
 * aim during their active window. Step 2 is the slam, with longer timing, a forward and upward
 * bonus force, the hex damage type and a fan of shockwave effects. The patron buff is read once on
 * entry; it picks a larger slam hitbox group, a stronger throw and a longer, wider shockwave.
 */
using EntityStates;
using HexcasterMod.Modules.BaseStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates {
    // Breaker combo: two empty-handed swings, then the slam —
    // a shockwave that throws everything and hexes what it hits.
    public class Hexbreaker : BaseMeleeAttack
    {
        public static GameObject shockwaveEffect;

        private bool patron;
        private bool IsSlam => swingIndex == 2;

        public override void OnEnter()
        {
            patron = characterBody && characterBody.HasBuff(HexcasterBuffs.patronBuff);
            // Only the slam changes with the patron buff; both punches always use PunchGroup.
            hitboxGroupName = !IsSlam ? "PunchGroup" : patron ? "ShockwavePatronGroup" : "ShockwaveGroup";

            damageType = DamageTypeCombo.GenericPrimary;
            damageCoefficient = IsSlam ? HexcasterStaticValues.hexbreakerSlamDamageCoefficient : HexcasterStaticValues.hexbreakerPunchDamageCoefficient;
            procCoefficient = 1f;
            pushForce = IsSlam ? 600f : 500f;

            Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
            forward.y = 0f;
            forward = forward.normalized;
            // Forward is flattened to horizontal, so the slam throws 2400 forward (3200 with
            // patron) plus 900 up whatever the aim pitch; punches add nothing.
            bonusForce = IsSlam ? forward * (patron ? 3200f : 2400f) + Vector3.up * 900f : Vector3.zero;

            baseDuration = IsSlam ? 0.95f : 0.45f;
            // These are fractions of the duration: a slam of 0.95 seconds hits between about 0.40
            // and 0.52 seconds, and it can be cancelled after 0.76.
            attackStartPercentTime = IsSlam ? 0.42f : 0.25f;
            attackEndPercentTime = IsSlam ? 0.55f : 0.45f;
            earlyExitPercentTime = IsSlam ? 0.8f : 0.55f;
            hitStopDuration = IsSlam ? 0.1f : 0.06f;
            attackRecoil = IsSlam ? 1.5f : 0.6f;
            hitHopVelocity = IsSlam ? 5f : 4f;

            swingSoundString = "HenrySwordSwing";
            hitSoundString = "";
            muzzleString = "Muzzle";
            // Each step names the speed parameter of the clip that PlayAttackAnimation plays for
            // it, so the speed matches the clip.
            playbackRateParam = swingIndex == 0 ? "ShootGun.playbackRate" : IsSlam ? "ThrowBomb.playbackRate" : "Slash.playbackRate";
            swingEffectPrefab = null;

            hitEffectPrefab = HexcasterAssets.swordHitImpactEffect;
            impactSound = HexcasterAssets.swordHitSoundEvent.index;
            base.OnEnter();

            // Only the slam hexes; the modded type is added to attack after base.OnEnter returns.
            if (IsSlam) DamageAPI.AddModdedDamageType(attack, HexcasterDamageTypes.applyHex);
        }

        protected override void PlayAttackAnimation()
        {
            if (swingIndex == 0) PlayCrossfade("LeftArm, Override", "ShootGun", playbackRateParam, duration * 1.2f, 0.05f);
            else if (IsSlam) PlayCrossfade("Gesture, Override", "ThrowBomb", playbackRateParam, duration, 0.08f);
            else PlayCrossfade("Gesture, Override", "Slash1", playbackRateParam, duration, 0.05f);
        }

        protected override void PlaySwingEffect()
        {
            // Punches get no swing visual, since swingEffectPrefab is null and this returns early.
            if (!IsSlam) return;

            Util.PlaySound("Play_loader_R_shock", gameObject);
            Util.PlaySound("HenryBombExplosion", gameObject);
            // Sounds play on every instance, while only the authority spawns the shockwave
            // visuals, which are sent to others by SpawnEffect.
            if (!isAuthority || !shockwaveEffect) return;

            Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
            forward.y = 0f;
            forward = forward.normalized;

            float length = patron ? HexcasterStaticValues.hexbreakerPatronShockwaveLength : HexcasterStaticValues.hexbreakerShockwaveLength;
            float arc = patron ? 75f : 50f;
            float width = patron ? 3.5f : 2.5f;
            // Rows start 3 units out and repeat every 3.5 units; the count per row is
            // round(dist/4) clamped to 1 to 5, so 3 gives 1, 6.5 gives 2, 10 gives 2 (2.5 rounds
            // to even), 13.5 gives 3, 17 gives 4 and 20.5 gives 5.
            for (float dist = 3f; dist <= length; dist += 3.5f) {
                int rings = Mathf.Clamp(Mathf.RoundToInt(dist / 4f), 1, 5);
                for (int i = 0; i < rings; i++) {
                    // Angles are spread evenly from -0.4 to +0.4 of the arc: with an arc of 50 and
                    // 3 effects they are -20, 0 and 20 degrees.
                    float angle = (rings == 1 ? 0f : ((float)i / (rings - 1) * 2f - 1f) * arc * 0.4f);
                    Vector3 dir = Quaternion.AngleAxis(angle, Vector3.up) * forward;
                    EffectManager.SpawnEffect(shockwaveEffect, new EffectData {
                        origin = characterBody.footPosition + dir * dist,
                        scale = width,
                    }, true);
                }
            }
        }

        public override void FixedUpdate()
        {
            // A little step toward where you're aiming, so the combo reads as one motion.
            if (!IsSlam && isAuthority && characterMotor && !inHitPause) {
                // The step runs from 10% of the duration to the end of the hit window, and it
                // pauses during hit stop.
                float early = stopwatch / duration;
                if (early >= 0.1f && early <= attackEndPercentTime) {
                    Vector3 aim = inputBank ? inputBank.aimDirection : characterDirection.forward;
                    aim.y = 0f;
                    aim = aim.normalized;
                    // The base rate is 5 units per second, scaled by move speed over 7: speed 7
                    // gives 5 and speed 14 gives 10.
                    characterMotor.rootMotion += aim * 5f * (moveSpeedStat / 7f) * Time.fixedDeltaTime;
                }
            }
            base.FixedUpdate();
        }
    }
}
