/*
 * Configures each swing of a three-step melee combo before the base melee state runs it.
 * swingIndex 0 and 1 are quick lunging jabs; swingIndex 2 is a slower, heavier finisher that
 * carries the hex damage type and halves walk speed while it lasts. Each FixedUpdate first tilts
 * the AimPivot to the aim pitch and toggles the blade trail. It then adds forward root motion
 * during a jab's window and finally lets the base class run the attack. OnExit turns the trail off
 * and restores walk speed, undoing what OnEnter and FixedUpdate set.
 */
using HexcasterMod.Modules.BaseStates;
using R2API;
using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Primary: a rapier whose jab lunges forward, with the "AimPivot" rotated toward the crosshair.
    // Three-hit combo — the third swing (Sweep) is a wide, slow cleave that also applies the Hex.
    // The blade trail only emits during the actual strike.
    public class RapierThrust : BaseMeleeAttack
    {
        /// <summary>
        /// swingIndex comes from the base melee state; index 2 is the third swing of the combo.
        /// </summary>
        private bool IsFinisher => swingIndex == 2;
        private float lungeSpeed;
        private bool slowed;
        private Transform aimPivot;
        private Components.BladeTrail trail;

        public override void OnEnter()
        {
            // Finisher vs regular jab tuning
            hitboxGroupName = IsFinisher ? "SweepGroup" : "RapierGroup";
            damageType = DamageTypeCombo.GenericPrimary;
            damageCoefficient = IsFinisher ? HexcasterStaticValues.sweepDamageCoefficient : HexcasterStaticValues.rapierDamageCoefficient;
            procCoefficient = 1f;
            pushForce = IsFinisher ? 900f : 150f;
            bonusForce = Vector3.zero;
            baseDuration = IsFinisher ? 1.0f : 0.55f;
            attackStartPercentTime = IsFinisher ? 0.3f : 0.2f;
            attackEndPercentTime = IsFinisher ? 0.48f : 0.4f;
            earlyExitPercentTime = IsFinisher ? 0.85f : 0.6f;
            hitStopDuration = IsFinisher ? 0.1f : 0.03f;
            attackRecoil = IsFinisher ? 1.2f : 0.3f;
            hitHopVelocity = IsFinisher ? 6f : 4f;
            // The finisher does not lunge, because the lunge branch in FixedUpdate requires
            // lungeSpeed above zero.
            lungeSpeed = IsFinisher ? 0f : 6f;

            swingSoundString = "HenrySwordSwing";
            hitSoundString = "";
            // The muzzle follows swing parity: swings 0 and 2 use SwingLeft, and swing 1 uses
            // SwingRight.
            muzzleString = swingIndex % 2 == 0 ? "SwingLeft" : "SwingRight";
            playbackRateParam = "Slash.playbackRate";
            swingEffectPrefab = null;   // the blade trail handles the visual
            hitEffectPrefab = HexcasterAssets.swordHitImpactEffect;
            impactSound = HexcasterAssets.swordHitSoundEvent.index;

            // Every tuning field above must be set before this call, because the base sets up the
            // attack from them. The hex damage type is added to that attack only after the base
            // has built it.
            base.OnEnter();

            if (IsFinisher)
            {
                DamageAPI.AddModdedDamageType(attack, HexcasterDamageTypes.applyHex);
                if (characterMotor)
                {
                    // Walk speed stays halved until OnExit sets it back to 1; slowed records that
                    // this state changed it.
                    characterMotor.walkSpeedPenaltyCoefficient = 0.5f;
                    slowed = true;
                }
            }
        }

        protected override void PlayAttackAnimation()
        {
            Animator animator = GetModelAnimator();
            if (IsFinisher && animator)
            {
                int layerIndex = animator.GetLayerIndex("Gesture, Override");
                // The finisher uses the Sweep state only when the animator has it on that layer;
                // otherwise it falls through to the regular slash.
                if (layerIndex >= 0 && animator.HasState(layerIndex, Animator.StringToHash("Sweep")))
                {
                    PlayCrossfade("Gesture, Override", "Sweep", playbackRateParam, duration, 0.08f * duration);
                    return;
                }
            }
            // Swings 0 and 2 play Slash1 and swing 1 plays Slash2, crossfading over 10% of the
            // duration.
            PlayCrossfade("Gesture, Override", "Slash" + (1 + swingIndex % 2), playbackRateParam, duration, 0.1f * duration);
        }

        private void UpdateAimAndTrail()
        {
            if (!aimPivot)
            {
                Transform model = GetModelTransform();
                if (model)
                {
                    aimPivot = model.Find("AimPivot");
                }
                Transform sword = FindModelChild("SwordModel");
                if (sword)
                {
                    trail = sword.GetComponent<Components.BladeTrail>();
                }
            }

            // rotate the aim pivot toward where the crosshair is so the blade always points forward
            if (aimPivot && inputBank)
            {
                // Pitch comes from the aim's vertical component. For example, an aimDirection.y of
                // 0.5 gives asin = 30 degrees, which is clamped to ±60 and then negated for the
                // pivot's X rotation.
                float pitch = Mathf.Asin(Mathf.Clamp(inputBank.aimDirection.y, -1f, 1f)) * Mathf.Rad2Deg;
                aimPivot.localRotation = Quaternion.Euler(-Mathf.Clamp(pitch, -60f, 60f), 0f, 0f);
            }

            // the trail emits during the actual strike window only
            if (trail)
            {
                float t = stopwatch / duration;
                // The trail window is padded on both sides: for a jab (strike from 0.2 to 0.4) it
                // emits from 12% to 46% of the swing.
                trail.emitting = t >= attackStartPercentTime - 0.08f && t <= attackEndPercentTime + 0.06f;
            }
        }

        protected override void PlaySwingEffect()
        {
            // swingEffectPrefab is set to null in OnEnter, so the base swing effect does not play
            // here.
            if (swingEffectPrefab)
            {
                base.PlaySwingEffect();
            }
        }

        public override void FixedUpdate()
        {
            UpdateAimAndTrail();

            // The lunge stops during hit pause, so hit stop freezes the step along with the swing.
            if (isAuthority && characterMotor && !inHitPause && lungeSpeed > 0f)
            {
                float t = stopwatch / duration;
                if (t >= 0.05f && t <= attackEndPercentTime)
                {
                    Vector3 forward = inputBank ? inputBank.aimDirection : characterDirection.forward;
                    // Flattening to the horizontal keeps the lunge from climbing or diving with
                    // the aim. At move speed 7, a jab moves 6 units per second between 5% of the
                    // swing and the end of the strike.
                    forward.y = 0f;
                    forward.Normalize();
                    characterMotor.rootMotion += forward * lungeSpeed * (moveSpeedStat / 7f) * Time.fixedDeltaTime;
                }
            }

            // The aim, trail and lunge updates run before the base update on each tick.
            base.FixedUpdate();
        }

        public override void OnExit()
        {
            if (trail)
            {
                // The trail is forced off here, so a swing that is cut short inside the strike
                // window does not leave it emitting.
                trail.emitting = false;
            }
            if (slowed && characterMotor)
            {
                characterMotor.walkSpeedPenaltyCoefficient = 1f;
            }
            base.OnExit();
        }
    }
}
