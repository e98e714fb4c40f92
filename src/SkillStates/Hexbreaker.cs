/*
 * Runs one swing of a three-step melee combo on the shared melee base state, choosing every
 * setting from the swing index before calling the base OnEnter. Swings 0 and 1 are punches. Swing
 * 2 is a bash, or a slam if the patron buff is up when it starts. The slam has its own hitbox,
 * stronger forward and upward force, longer timing and a fan of shockwave effects. Only the third
 * swing hexes. On every swing except the slam, FixedUpdate pushes the caster forward during the
 * attack window.
 */
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Hexcaster's shield combo — two punches, then a bash, or a shockwave slam under the patron.
    public class Hexbreaker : HexcasterMod.Modules.BaseStates.BaseMeleeAttack
    {
        public static GameObject shockwaveEffect;
        public static GameObject slamEffect;
        public static string lastThirdHit;

        private bool IsThird => swingIndex == 2;
        private bool patron;
        private bool IsSlam => IsThird && patron;

        public override void OnEnter()
        {
            // Read first because IsSlam and every setting below depend on it; it stays fixed for
            // the whole swing.
            patron = characterBody && characterBody.HasBuff(HexcasterBuffs.patronBuff);
            if (IsThird)
            {
                lastThirdHit = patron ? "slam" : "bash";
            }

            hitboxGroupName = IsSlam ? "ShockwavePatronGroup" : IsThird ? "BashGroup" : "PunchGroup";
            damageType = DamageTypeCombo.GenericPrimary;
            damageCoefficient = IsSlam ? HexcasterStaticValues.hexbreakerSlamDamageCoefficient
                : IsThird ? HexcasterStaticValues.hexbreakerBashDamageCoefficient
                : HexcasterStaticValues.hexbreakerPunchDamageCoefficient;
            procCoefficient = 1f;
            pushForce = IsSlam ? 600f : (IsThird ? 900f : 500f);
            // Flattened to the horizontal plane so the slam's 3200 forward push has no vertical
            // tilt; the 900 upward part is added separately.
            var forward = characterDirection ? characterDirection.forward : transform.forward;
            forward.y = 0f;
            forward.Normalize();
            bonusForce = IsSlam ? forward * 3200f + Vector3.up * 900f : Vector3.zero;

            baseDuration = IsSlam ? 0.95f : (IsThird ? 0.7f : 0.45f);
            attackStartPercentTime = IsSlam ? 0.42f : (IsThird ? 0.35f : 0.25f);
            attackEndPercentTime = IsSlam ? 0.55f : (IsThird ? 0.50f : 0.45f);
            earlyExitPercentTime = IsSlam ? 0.80f : (IsThird ? 0.70f : 0.55f);
            hitStopDuration = IsThird ? 0.1f : 0.06f;
            attackRecoil = IsSlam ? 1.5f : (IsThird ? 1f : 0.6f);
            hitHopVelocity = IsThird ? 5f : 4f;

            swingSoundString = IsSlam ? "" : "Play_loader_m1_swing";
            hitSoundString = "";
            muzzleString = "Muzzle";
            // The first punch, the second punch and the third hit each drive their own animator
            // speed parameter, matching the clips chosen in PlayAttackAnimation.
            playbackRateParam = swingIndex == 0
                ? "ShootGun.playbackRate"
                : IsThird ? "ThrowBomb.playbackRate" : "Slash.playbackRate";
            swingEffectPrefab = null;

            // The shield's own impact effect and sound.
            hitEffectPrefab = HexcasterAssets.shieldHitImpactEffect;
            impactSound = HexcasterAssets.shieldHitSoundEvent.index;

            // Every field above is set before the base OnEnter so that it applies to this swing.
            // The hex type is added afterwards, to the attack that this call leaves in place.
            base.OnEnter();
            if (IsThird)
            {
                DamageAPI.AddModdedDamageType(attack, HexcasterDamageTypes.applyHex);
            }
        }

        protected override void PlayAttackAnimation()
        {
            if (swingIndex == 0)
            {
                PlayCrossfade("LeftArm, Override", "ShootGun", playbackRateParam, duration * 1.2f, 0.05f);
            }
            else if (IsThird)
            {
                PlayCrossfade("Gesture, Override", "ThrowBomb", playbackRateParam, duration, 0.08f);
            }
            else
            {
                PlayCrossfade("Gesture, Override", "Slash1", playbackRateParam, duration, 0.05f);
            }
        }

        protected override void PlaySwingEffect()
        {
            if (!IsSlam)
            {
                return;
            }

            Util.PlaySound("Play_loader_R_shock", gameObject);
            Util.PlaySound("Play_loader_R_variant_slam", gameObject);

            if (!isAuthority)
            {
                return;
            }

            var direction = characterDirection ? characterDirection.forward : transform.forward;
            direction.y = 0f;
            direction.Normalize();

            float length = HexcasterStaticValues.hexbreakerPatronShockwaveLength;
            if (slamEffect)
            {
                EffectManager.SpawnEffect(slamEffect, new EffectData
                {
                    origin = characterBody.footPosition + direction * 1.5f,
                    rotation = Util.QuaternionSafeLookRotation(direction),
                    scale = 8f,
                }, true);
            }
            if (!shockwaveEffect)
            {
                return;
            }

            float arc = HexcasterStaticValues.hexbreakerPatronConeAngle;
            // Rows sit at distances 3, 6.5, 10, 13.5 and so on, up to the configured length. Each row
            // has round(d/4) bursts, clamped to between 1 and 5: 3 gives 1 burst, 6.5 gives 2,
            // 13.5 gives 3.
            for (float d = 3f; d <= length; d += 3.5f)
            {
                int bursts = Mathf.Clamp(Mathf.RoundToInt(d / 4f), 1, 5);
                for (int b = 0; b < bursts; b++)
                {
                    // Bursts are spaced evenly across plus or minus 30 degrees (arc 75 times 0.4).
                    // With 3 bursts they sit at -30, 0 and 30 degrees; a single burst stays on the
                    // facing.
                    float rot = bursts == 1 ? 0f : ((float)b / (bursts - 1) * 2f - 1f) * arc * 0.4f;
                    var burstDirection = Quaternion.AngleAxis(rot, Vector3.up) * direction;
                    EffectManager.SpawnEffect(shockwaveEffect, new EffectData
                    {
                        origin = characterBody.footPosition + burstDirection * d,
                        scale = 3.5f,
                    }, true);
                }
            }
        }

        public override void FixedUpdate()
        {
            // Every swing but the slam nudges the caster forward while it is active.
            if (!IsSlam && isAuthority && characterMotor && !inHitPause)
            {
                // t is the fraction of the swing elapsed. The push applies from 10% until the
                // attack window closes, and pauses during hit stop.
                float t = stopwatch / duration;
                if (t >= 0.1f && t <= attackEndPercentTime)
                {
                    var direction = inputBank ? inputBank.aimDirection : characterDirection.forward;
                    direction.y = 0f;
                    direction.Normalize();
                    // Adds 5 units per second at a move speed of 7, scaled linearly with move
                    // speed, applied as root motion.
                    characterMotor.rootMotion += direction * 5f * (moveSpeedStat / 7f) * Time.fixedDeltaTime;
                }
            }

            base.FixedUpdate();
        }
    }
}
