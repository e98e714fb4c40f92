// Stand-in for the game's RoR2 skill slots and entity state machines (game not available here).
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public GenericSkill GetSkill(SkillSlot skillSlot)
        {
            switch (skillSlot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }

        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            if (skill == primary) return SkillSlot.Primary;
            if (skill == secondary) return SkillSlot.Secondary;
            if (skill == utility) return SkillSlot.Utility;
            return skill == special ? SkillSlot.Special : SkillSlot.None;
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }
        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public string skillName;
        public bool hideInCharacterSelect;
        [SerializeField] public SkillFamily _skillFamily;
        private readonly List<SkillOverride> overrides = new List<SkillOverride>();
        [NonSerialized] public SkillDef.BaseSkillInstanceData skillInstanceData;
        [NonSerialized] public int stock;
        [NonSerialized] public float rechargeStopwatch;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        /// <summary>
        /// Max stock here is only the skill def's base stock; the game's GenericSkill also adds
        /// bonus stock that the body grants.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        private void Awake()
        {
            baseSkill = defaultSkillDef;
            RefreshSkill();
        }

        // the loadout's choice: the family's variant at that index becomes the base skill
        public void SetLoadoutVariant(int variantIndex)
        {
            baseSkill = _skillFamily.variants[variantIndex].skillDef;
            RefreshSkill();
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            RefreshSkill();
        }
        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            RefreshSkill();
        }
        private void RefreshSkill()
        {
            SkillDef chosen = baseSkill;
            SkillOverridePriority best = SkillOverridePriority.Default;
            foreach (SkillOverride o in overrides) if (o.priority >= best) { best = o.priority; chosen = o.skillDef; }
            if (chosen == skillDef) return;
            skillDef = chosen;
            skillInstanceData = skillDef ? skillDef.OnAssigned(this) : null;
            stock = skillDef ? skillDef.baseMaxStock : 0;
            rechargeStopwatch = 0f;
        }

        private void FixedUpdate()
        {
            if (!skillDef) return;
            skillDef.OnFixedUpdate(this);
            if (stock >= maxStock) { rechargeStopwatch = 0f; return; }
            rechargeStopwatch += Time.fixedDeltaTime;
            // The base interval from the def is used as it stands, whereas the game shortens the
            // interval by the body's cooldown scale and flat cooldown reduction.
            if (rechargeStopwatch < skillDef.baseRechargeInterval) return;
            rechargeStopwatch -= skillDef.baseRechargeInterval;
            stock = Math.Min(stock + skillDef.rechargeStock, maxStock);
        }

        public void AddOneStock() { if (stock < maxStock) stock++; }
        public void RestockSteplike() { if (stock < maxStock) { stock = maxStock; rechargeStopwatch = 0f; } }

        // enough stock and the skill's machine lets its state cut in: the state is set, the stock spent
        public bool ExecuteIfReady()
        {
            if (!skillDef || skillDef.activationState.stateType == null || stock < skillDef.requiredStock) return false;
            EntityStateMachine machine = stateMachine;
            if (!machine || !machine.CanInterruptState(skillDef.interruptPriority)) return false;
            skillDef.OnExecute(this);
            return true;
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public EntityState nextState;
        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
            => Array.Find(gameObject.GetComponents<EntityStateMachine>(), m => m.customName == customName);

        private static EntityState Create(SerializableEntityStateType type) => type.stateType != null ? (EntityState)Activator.CreateInstance(type.stateType) : new Idle();

        private void Start() { if (state == null && nextState == null) SetState(Create(initialStateType)); }
        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
        private void Update() { state?.Update(); }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }
        public void SetNextState(EntityState newNextState) { nextState = newNextState; }
        public void SetNextStateToMain() { SetNextState(Create(mainStateType)); }
        public bool CanInterruptState(InterruptPriority interruptPriority) => (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }
    }

    public class NetworkStateMachine : MonoBehaviour
    {
        /// <summary>
        /// This component only holds the machines; the game's NetworkStateMachine also sends their
        /// states over the network.
        /// </summary>
        public EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }
}
