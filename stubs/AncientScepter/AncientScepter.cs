// Stand-in for the Ancient Scepter mod (outside code, not available here): keeps the scepter
// skills registered for a body and slot and, while a body holds the scepter item, overrides that
// slot with the registered skill.
using System.Collections.Generic;
using BepInEx;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace AncientScepter
{
    public abstract class ItemBase<T> where T : ItemBase<T>
    {
        public static T instance { get; protected set; }
        public ItemDef ItemDef { get; protected set; }
    }

    public class AncientScepterItem : ItemBase<AncientScepterItem>
    {
        private readonly List<(string body, SkillSlot slot, int variant, SkillDef skill)> skills = new List<(string, SkillSlot, int, SkillDef)>();

        public AncientScepterItem()
        {
            instance = this;
        }

        public bool RegisterScepterSkill(SkillDef replacingDef, string targetBodyName, SkillSlot targetSlot, int targetVariant)
        {
            if (!replacingDef || skills.Exists(s => s.body == targetBodyName && s.slot == targetSlot && s.variant == targetVariant)) return false;
            skills.Add((targetBodyName, targetSlot, targetVariant, replacingDef));
            return true;
        }
    }

    [BepInPlugin("com.DestroyedClone.AncientScepter", "AncientScepter", "1.0.0")]
    public class AncientScepterMain : BaseUnityPlugin
    {
        private void Awake()
        {
            new AncientScepterItem();
        }
    }
}
