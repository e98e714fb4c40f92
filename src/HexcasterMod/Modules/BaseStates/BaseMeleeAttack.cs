/*
 * One swing of a melee combo. A subclass sets the swing's tuning fields from swingIndex (given by
 * the SteppedSkillDef through SetStep) and then calls OnEnter here, which scales the duration by
 * attack speed, plays the animation and builds the OverlapAttack from those fields. Between the
 * start and end fractions of the swing the attack is fired on every tick (a hit box group hits
 * each target once). The first hit plays the hit sound, hops an airborne attacker and starts a
 * hit pause that freezes the swing's timer, the motor and the animation. From earlyExitPercentTime
 * on, any skill may interrupt the swing, which is how a held or pressed button chains the next
 * step; at the end of the duration the machine returns to its main state.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace HexcasterMod.Modules.BaseStates
{
    public class BaseMeleeAttack : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        public int swingIndex;

        protected string hitboxGroupName;

        protected DamageTypeCombo damageType = DamageTypeCombo.GenericPrimary;
        protected float damageCoefficient;
        protected float procCoefficient = 1f;
        protected float pushForce;
        protected Vector3 bonusForce = Vector3.zero;

        // the swing's length at attack speed 1; the fractions below are of the scaled duration
        protected float baseDuration = 1f;
        protected float attackStartPercentTime;
        protected float attackEndPercentTime;
        protected float earlyExitPercentTime = 1f;

        protected float hitStopDuration;
        protected float attackRecoil;
        protected float hitHopVelocity;

        protected string swingSoundString = "";
        protected string hitSoundString = "";
        protected string muzzleString = "";
        protected string playbackRateParam = "Slash.playbackRate";
        protected GameObject swingEffectPrefab;
        protected GameObject hitEffectPrefab;
        protected NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;

        protected float duration;
        protected float stopwatch;
        protected bool inHitPause;
        protected OverlapAttack attack;

        private bool hasFired;
        private bool hasHopped;
        private float hitPauseTimer;
        private Vector3 storedVelocity;
        private float storedPlaybackRate;
        private Animator animator;

        public void SetStep(int i)
        {
            swingIndex = i;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            animator = GetModelAnimator();
            StartAimMode(0.5f + duration, false);

            PlayAttackAnimation();

            attack = new OverlapAttack();
            attack.damageType = damageType;
            attack.attacker = gameObject;
            attack.inflictor = gameObject;
            attack.teamIndex = GetTeam();
            attack.damage = damageCoefficient * damageStat;
            attack.procCoefficient = procCoefficient;
            attack.hitEffectPrefab = hitEffectPrefab;
            attack.forceVector = bonusForce;
            attack.pushAwayForce = pushForce;
            attack.hitBoxGroup = FindHitBoxGroup(hitboxGroupName);
            attack.isCrit = RollCrit();
            attack.impactSound = impactSound;
        }

        protected virtual void PlayAttackAnimation()
        {
            PlayCrossfade("Gesture, Override", "Slash" + (1 + swingIndex % 2), playbackRateParam, duration, 0.05f);
        }

        protected virtual void PlaySwingEffect()
        {
            if (swingEffectPrefab)
            {
                EffectManager.SimpleMuzzleFlash(swingEffectPrefab, gameObject, muzzleString, false);
            }
        }

        // runs once, on the first tick of the attack window
        private void EnterAttack()
        {
            hasFired = true;
            Util.PlayAttackSpeedSound(swingSoundString, gameObject, attackSpeedStat);

            PlaySwingEffect();

            if (isAuthority)
            {
                AddRecoil(-1f * attackRecoil, -2f * attackRecoil, -0.5f * attackRecoil, 0.5f * attackRecoil);
            }
        }

        private void FireAttack()
        {
            if (isAuthority && attack.Fire())
            {
                OnHitEnemyAuthority();
            }
        }

        protected virtual void OnHitEnemyAuthority()
        {
            Util.PlaySound(hitSoundString, gameObject);

            // one hop per swing, and only in the air
            if (!hasHopped)
            {
                if (characterMotor && !characterMotor.isGrounded && hitHopVelocity > 0f)
                {
                    SmallHop(characterMotor, hitHopVelocity);
                }
                hasHopped = true;
            }

            ApplyHitPause();
        }

        private void ApplyHitPause()
        {
            if (inHitPause || hitStopDuration <= 0f)
            {
                return;
            }
            storedVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
            storedPlaybackRate = animator ? animator.GetFloat(playbackRateParam) : 1f;
            hitPauseTimer = hitStopDuration / attackSpeedStat;
            inHitPause = true;
        }

        private void RemoveHitPause()
        {
            if (characterMotor)
            {
                characterMotor.velocity = storedVelocity;
            }
            if (animator)
            {
                animator.SetFloat(playbackRateParam, storedPlaybackRate);
            }
            inHitPause = false;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            hitPauseTimer -= Time.fixedDeltaTime;
            if (inHitPause && hitPauseTimer <= 0f)
            {
                RemoveHitPause();
            }

            if (inHitPause)
            {
                // hold everything still, the swing's timer included
                if (characterMotor)
                {
                    characterMotor.velocity = Vector3.zero;
                }
                if (animator)
                {
                    animator.SetFloat(playbackRateParam, 0f);
                }
            }
            else
            {
                stopwatch += Time.fixedDeltaTime;
            }

            // a window that opens and closes on the same tick still fires once
            bool windowOpen = stopwatch >= duration * attackStartPercentTime;
            bool windowClosed = stopwatch >= duration * attackEndPercentTime;
            if ((windowOpen && !windowClosed) || (windowOpen && windowClosed && !hasFired))
            {
                if (!hasFired)
                {
                    EnterAttack();
                }
                FireAttack();
            }

            if (stopwatch >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
                return;
            }
        }

        public override void OnExit()
        {
            if (inHitPause)
            {
                RemoveHitPause();
            }
            base.OnExit();
        }

        // the early exit: past that point the next step (or any other skill) can cut in
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            if (stopwatch >= duration * earlyExitPercentTime)
            {
                return InterruptPriority.Any;
            }
            return InterruptPriority.Skill;
        }
    }
}
