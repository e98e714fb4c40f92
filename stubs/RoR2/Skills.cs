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
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;

        private void Awake()
        {
            baseSkill = defaultSkillDef;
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

        public void AddOneStock() { if (stock < maxStock) stock++; }
        public void RestockSteplike() { if (stock < maxStock) { stock = maxStock; rechargeStopwatch = 0f; } }
        public bool ExecuteIfReady() => false;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public EntityState nextState;

        public void SetNextState(EntityState newNextState) { nextState = newNextState; }
        public void SetNextStateToMain() { SetNextState(mainStateType.stateType != null ? (EntityState)Activator.CreateInstance(mainStateType.stateType) : new Idle()); }
    }

    public class NetworkStateMachine : MonoBehaviour
    {
        public EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }
}
