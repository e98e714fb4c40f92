/*
 * Tunes one swing of a melee combo on top of BaseMeleeAttack, choosing hitbox, damage, timings and
 * sounds from swingIndex before base.OnEnter runs. After the base step, each hit gets a modded
 * damage type: life-drink or patron arc on every swing, plus the hex on the finisher, which also
 * halves walk speed until exit. Every tick it pitches the AimPivot toward the aim, gates the
 * sword's BladeTrail to the hit window, and adds a small horizontal lunge on the authority.
 */
using EntityStates;
using R2API;
using HexcasterMod.Modules;
using HexcasterMod.Modules.BaseStates;
using HexcasterMod.Survivors.Hexcaster.Components;
using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Sword swing: slash × 2 then a finisher sweep (hold Sword to repeat the combo).
    // The finisher applies the hex.
    public class RapierThrust : BaseMeleeAttack
    {
        private float lungeSpeed;
        private bool slowed;
        private Transform aimPivot;
        private BladeTrail trail;

        // Overridden by Lifedrinker (the Patron-empowered combo).
        protected virtual bool IsLifedrinker => false;
        /// <summary>
        /// In the regular combo, indices 0 and 1 are slashes and 2 is the finisher; Lifedrinker
        /// finishes on index 1, making it a two-swing combo.
        /// </summary>
        private bool IsFinisher => IsLifedrinker ? swingIndex == 1 : swingIndex == 2;

        public override void OnEnter()
        {
            // Tuning is set before base.OnEnter; the modded damage types are added after it, on
            // the attack it leaves behind.
            hitboxGroupName = IsFinisher ? "SweepGroup" : "RapierGroup";
            damageType = DamageTypeCombo.GenericPrimary;
            damageCoefficient = IsFinisher ? HexcasterStaticValues.sweepDamageCoefficient : HexcasterStaticValues.rapierDamageCoefficient;
            procCoefficient = 1f;
            pushForce = IsFinisher ? 900f : 150f;
            bonusForce = Vector3.zero;
            baseDuration = IsFinisher ? 1.0f : 0.55f;

            // Times are fractions of the swing: a slash hits from 20% to 40% and can be left at
            // 60%, the finisher hits from 30% to 48%.
            attackStartPercentTime = IsFinisher ? 0.30f : 0.20f;
            attackEndPercentTime = IsFinisher ? 0.48f : 0.40f;
            earlyExitPercentTime = IsFinisher ? 0.85f : 0.60f;
            hitStopDuration = IsFinisher ? 0.10f : 0.03f;
            attackRecoil = IsFinisher ? 1.2f : 0.3f;
            hitHopVelocity = IsFinisher ? 6f : 4f;
            lungeSpeed = IsFinisher ? 0f : 6f;

            // Lifedrinker: same combo with heavier tuning.
            if (IsLifedrinker)
            {
                // Only these fields change; the hitbox, hit window and early exit stay as set
                // above, and the damage coefficient is the same for both swing kinds.
                damageCoefficient = HexcasterStaticValues.lifedrinkerDamageCoefficient;
                pushForce = IsFinisher ? 1200f : 600f;
                baseDuration = IsFinisher ? 1.2f : 0.9f;
                hitStopDuration = 0.08f;
                attackRecoil = 1f;
                lungeSpeed = IsFinisher ? 0f : 3f;
            }

            swingSoundString = IsFinisher ? "Play_merc_m1_hard_swing" : "Play_merc_sword_swing";
            hitSoundString = "";
            // Follows swing parity: indices 0 and 2 use SwingLeft, and 1 uses SwingRight.
            muzzleString = swingIndex % 2 == 0 ? "SwingLeft" : "SwingRight";
            playbackRateParam = "Slash.playbackRate";
            swingEffectPrefab = null;
            hitEffectPrefab = HexcasterAssets.swordHitImpactEffect;
            impactSound = HexcasterAssets.swordHitSoundEvent.index;

            base.OnEnter();

            if (IsLifedrinker)
            {
                // Every Lifedrinker hit carries the life-drinking damage type.
                DamageAPI.AddModdedDamageType(attack, HexcasterDamageTypes.lifedrink);
            }
            else
            {
                // Regular combo hits carry the patron arc damage type.
                DamageAPI.AddModdedDamageType(attack, HexcasterDamageTypes.patronArc);
            }

            if (IsFinisher)
            {
                // The finisher applies the hex and slows the walk while it plays.
                DamageAPI.AddModdedDamageType(attack, HexcasterDamageTypes.applyHex);

                if (characterMotor)
                {
                    // slowed records that this state set the penalty, so OnExit resets it to 1
                    // only in that case.
                    characterMotor.walkSpeedPenaltyCoefficient = 0.5f;
                    slowed = true;
                }
            }
        }

        protected override void PlayAttackAnimation()
        {
            Animator animator = GetModelAnimator();
            // The finisher plays Sweep only if the Gesture, Override layer has that state;
            // otherwise it falls back to the slash clips.
            if (IsFinisher && animator && animator.GetLayerIndex("Gesture, Override") >= 0
                && animator.HasState(animator.GetLayerIndex("Gesture, Override"), Animator.StringToHash("Sweep")))
            {
                PlayCrossfade("Gesture, Override", "Sweep", playbackRateParam, duration, 0.08f * duration);
            }
            else
            {
                // Slash1 for even indices and Slash2 for odd ones, crossfading over a tenth of the
                // swing.
                PlayCrossfade("Gesture, Override", "Slash" + (1 + swingIndex % 2), playbackRateParam, duration, 0.1f * duration);
            }
        }

        // Pitches the aim pivot toward the view and emits the blade trail only around the hit window.
        private void UpdateAimAndTrail()
        {
            // The lookups are lazy and repeat each tick while AimPivot is not found.
            if (!aimPivot)
            {
                Transform modelTransform = GetModelTransform();
                if (modelTransform) aimPivot = modelTransform.Find("AimPivot");
                Transform sword = FindModelChild("SwordModel");
                if (sword) trail = sword.GetComponent<BladeTrail>();
            }
            if (aimPivot && inputBank)
            {
                // Asin of the aim's y gives its elevation in degrees: y = 0.5 gives 30, applied as
                // -30 on the pivot's x axis, held within 60 either way.
                float pitch = Mathf.Asin(Mathf.Clamp(inputBank.aimDirection.y, -1f, 1f)) * Mathf.Rad2Deg;
                aimPivot.localRotation = Quaternion.Euler(-Mathf.Clamp(pitch, -60f, 60f), 0f, 0f);
            }
            if (trail)
            {
                float t = stopwatch / duration;
                // Emits a little before and after the hit window: for a slash, from 12% to 46% of
                // the swing.
                trail.emitting = t >= attackStartPercentTime - 0.08f && t <= attackEndPercentTime + 0.06f;
            }
        }

        protected override void PlaySwingEffect()
        {
            // swingEffectPrefab is set to null in OnEnter, so the base swing effect is skipped.
            if (!swingEffectPrefab)
                return;
            base.PlaySwingEffect();
        }

        public override void FixedUpdate()
        {
            UpdateAimAndTrail();

            // Small lunge during the swing.
            if (isAuthority && characterMotor && !inHitPause && lungeSpeed > 0f)
            {
                float t = stopwatch / duration;
                if (t >= 0.05f && t <= attackEndPercentTime) // no lunge during the windup
                {
                    Vector3 lungeDir = inputBank ? inputBank.aimDirection : characterDirection.forward;
                    // Flattened so aiming up or down does not lift or sink the body; at move speed
                    // 7 a slash lunges 6 units per second of window.
                    lungeDir.y = 0f;
                    lungeDir.Normalize();
                    characterMotor.rootMotion += lungeDir * lungeSpeed * (moveSpeedStat / 7f) * Time.fixedDeltaTime;
                }
            }
            base.FixedUpdate();
        }

        public override void OnExit()
        {
            // The trail lives on the sword, not on this state, so it has to be switched off here
            // or it keeps emitting.
            if (trail) trail.emitting = false;
            if (slowed && characterMotor)
                characterMotor.walkSpeedPenaltyCoefficient = 1f;
            base.OnExit();
        }
    }
}
