// Stand-in for the Ancient Scepter mod (outside code, not available here): keeps the scepter
// skills registered for a body and slot and, while a body holds the scepter item, overrides that
// slot with the registered skill.
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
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
            ItemDef = ScriptableObject.CreateInstance<ItemDef>();
            ItemDef.name = "ITEM_ANCIENT_SCEPTER";
            ItemDef.nameToken = "ITEM_ANCIENT_SCEPTER_NAME";
        }

        public bool RegisterScepterSkill(SkillDef replacingDef, string targetBodyName, SkillSlot targetSlot, int targetVariant)
        {
            if (!replacingDef || skills.Exists(s => s.body == targetBodyName && s.slot == targetSlot && s.variant == targetVariant)) return false;
            skills.Add((targetBodyName, targetSlot, targetVariant, replacingDef));
            return true;
        }

        // Upgrades the registered slots of a body while it holds the scepter, and puts them back
        // when it no longer does.
        internal void Apply(CharacterBody body)
        {
            bool held = body.inventory && body.inventory.GetItemCount(ItemDef.itemIndex) > 0;
            string bodyName = BodyCatalog.GetBodyName(body.bodyIndex);
            foreach (var entry in skills)
            {
                // This stub matches entries by body name and slot only and never reads the
                // registered variant, so it swaps the slot whichever skill variant is selected;
                // the Ancient Scepter mod upgrades only the variant the skill was registered for.
                GenericSkill slot = entry.body == bodyName && body.skillLocator ? body.skillLocator.GetSkill(entry.slot) : null;
                if (!slot) continue;
                if (held && slot.skillDef != entry.skill) slot.SetSkillOverride(this, entry.skill, GenericSkill.SkillOverridePriority.Upgrade);
                else if (!held && slot.skillDef == entry.skill) slot.UnsetSkillOverride(this, entry.skill, GenericSkill.SkillOverridePriority.Upgrade);
            }
        }
    }

    [BepInPlugin("com.DestroyedClone.AncientScepter", "AncientScepter", "1.0.0")]
    public class AncientScepterMain : BaseUnityPlugin, IContentPackProvider
    {
        public string identifier => "AncientScepter";

        private void Awake()
        {
            new AncientScepterItem();
            ContentManager.collectContentPackProviders += add => add(this);
        }

        private void FixedUpdate()
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) AncientScepterItem.instance.Apply(body);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            args.output.identifier = identifier;
            args.output.itemDefs.Add(new[] { AncientScepterItem.instance.ItemDef });
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }
}
