// Stand-in for the game's EntityStates namespace (game not available here): the state base classes.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; set; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; protected set; }

        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        /// <summary>
        /// Fixed true in this stub; in the game it reports whether this side has network authority
        /// over the object.
        /// </summary>
        protected bool isAuthority => true;
        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected HealthComponent healthComponent => GetComponent<HealthComponent>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();
        protected ModelLocator modelLocator => GetComponent<ModelLocator>();
        protected TeamComponent teamComponent => GetComponent<TeamComponent>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);
        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator() { Transform model = GetModelTransform(); return model ? model.GetComponent<Animator>() : null; }
        protected Transform FindModelChild(string childName) { Transform model = GetModelTransform(); ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null; return locator ? locator.FindChild(childName) : null; }
        protected TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;
        /// <summary>
        /// Empty in this stub, as is PlayCrossfade; the game plays the named state on the model's
        /// Animator.
        /// </summary>
        protected void PlayAnimation(string layerName, string animationStateName) { }
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration) { }
        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) { }
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;
        protected float damageStat;
        protected float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!characterBody) return;
            attackSpeedStat = characterBody.attackSpeed;
            damageStat = characterBody.damage;
            moveSpeedStat = characterBody.moveSpeed;
        }

        protected bool RollCrit() => characterBody && characterBody.RollCrit();
        /// <summary>
        /// Ignores snap and only sets the aim timer here; the game also turns the character toward
        /// the aim.
        /// </summary>
        protected void StartAimMode(float duration, bool snap = false) { if (characterBody) characterBody.SetAimTimer(duration); }

        protected HitBoxGroup FindHitBoxGroup(string groupName)
        {
            Transform model = GetModelTransform();
            return model ? Array.Find(model.GetComponents<HitBoxGroup>(), g => g.groupName == groupName) : null;
        }

        protected static void SmallHop(CharacterMotor characterMotor, float verticalVelocity)
        {
            if (!characterMotor) return;
            characterMotor.Motor.ForceUnground();
            characterMotor.velocity = new Vector3(characterMotor.velocity.x, Mathf.Max(characterMotor.velocity.y, verticalVelocity), characterMotor.velocity.z);
        }
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class BaseCharacterMain : BaseState { }

    // the body's main state: runs the skills whose buttons are down (a must-press skill on the press only)
    public class GenericCharacterMain : BaseCharacterMain
    {
        /// <summary>
        /// Runs only skills in this stub; the game's main state also drives movement, jumping and
        /// sprinting.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!inputBank || !skillLocator) return;
            Perform(skillLocator.primary, ref inputBank.skill1);
            Perform(skillLocator.secondary, ref inputBank.skill2);
            Perform(skillLocator.utility, ref inputBank.skill3);
            Perform(skillLocator.special, ref inputBank.skill4);
        }

        private static void Perform(GenericSkill skill, ref InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && (skill.skillDef.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
            button.wasDown = button.down;
        }
    }

    public class SpawnTeleporterState : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Goes to main on the first tick here; the game's state waits out its spawn duration
            // first.
            outer.SetNextStateToMain();
        }
    }

    public class Idle : EntityState { }
}
