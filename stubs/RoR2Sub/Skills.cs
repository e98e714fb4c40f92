// Stand-in for the game's RoR2.Skills (game not available here): skill defs and families as data.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>
    /// Skill definitions keep a skill's settings as plain fields. Executing one builds the
    /// activation state by reflection, hands it to the slot's state machine at the def's interrupt
    /// priority and takes stock. The stepped variant keeps a per-slot step that advances on each
    /// execute and returns to zero once the grace time passes outside its state. The catalog
    /// numbers defs and families by appending them.
    /// </summary>
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }

        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool isCombatSkill = true;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public bool mustKeyPress;
        public int skillIndex = -1;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = (EntityState)Activator.CreateInstance(activationState.stateType);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot) { }
    }

    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter
        {
            void SetStep(int i);
        }

        public class InstanceData : BaseSkillInstanceData
        {
            public int step;
            public float stepResetTimer;
        }

        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData();

        public override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = base.InstantiateNextState(skillSlot);
            if (state is IStepSetter setter && skillSlot.skillInstanceData is InstanceData data) setter.SetStep(data.step);
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            if (skillSlot.skillInstanceData is InstanceData data) data.step = (data.step + 1) % stepCount;
        }

        // the step is kept while the skill's state runs and for stepGraceDuration after, then starts over
        public override void OnFixedUpdate(GenericSkill skillSlot)
        {
            if (!(skillSlot.skillInstanceData is InstanceData data)) return;
            EntityStateMachine machine = skillSlot.stateMachine;
            if (machine && machine.state != null && machine.state.GetType() == activationState.stateType) data.stepResetTimer = 0f;
            else if ((data.stepResetTimer += Time.fixedDeltaTime) > stepGraceDuration) data.step = 0;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public int catalogIndex = -1;

        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[defaultVariantIndex].skillDef : null;
    }

    public static class SkillCatalog
    {
        public static SkillDef[] allSkillDefs = new SkillDef[0];
        public static SkillFamily[] allSkillFamilies = new SkillFamily[0];

        internal static void Add(SkillDef[] defs, SkillFamily[] families)
        {
            for (int i = 0; i < defs.Length; i++) defs[i].skillIndex = allSkillDefs.Length + i;
            for (int i = 0; i < families.Length; i++) families[i].catalogIndex = allSkillFamilies.Length + i;
            allSkillDefs = Concat(allSkillDefs, defs);
            allSkillFamilies = Concat(allSkillFamilies, families);
        }

        internal static T[] Concat<T>(T[] a, T[] b)
        {
            var all = new T[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }
    }
}
