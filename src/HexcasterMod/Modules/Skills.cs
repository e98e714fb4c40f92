/*
 * Builds a body's skill slots and the defs that fill them. Each slot is a GenericSkill with its
 * own new SkillFamily; the four stock slots are also put on the SkillLocator, while a named slot
 * (a passive, a loadout option) is only found by its skillName. Every family and def made here is
 * added to the content. The first def added to a family is its default.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace HexcasterMod.Modules
{
    public static class Skills
    {
        #region genericskills
        // removes the slots a cloned body came with
        public static void ClearGenericSkills(GameObject bodyPrefab)
        {
            // DestroyImmediate removes each slot at once, so the only GenericSkills on the prefab
            // afterwards are the ones added after this call.
            foreach (GenericSkill genericSkill in bodyPrefab.GetComponents<GenericSkill>())
            {
                Object.DestroyImmediate(genericSkill);
            }

            // The prefab must have a SkillLocator. Its four slot fields are cleared so they don't
            // point at the slots just destroyed.
            SkillLocator skillLocator = bodyPrefab.GetComponent<SkillLocator>();
            skillLocator.primary = null;
            skillLocator.secondary = null;
            skillLocator.utility = null;
            skillLocator.special = null;
        }

        // a stock slot, named after the slot, e.g. the family HexcasterBodyPrimaryFamily
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, SkillSlot skillSlot, bool hidden = false)
        {
            SkillLocator skillLocator = targetPrefab.GetComponent<SkillLocator>();
            switch (skillSlot)
            {
                case SkillSlot.Primary:
                    // The assignment stores the new slot on the SkillLocator and also returns it.
                    // With a prefab named "HexcasterBody", the family here is named
                    // "HexcasterBodyPrimaryFamily".
                    return skillLocator.primary = CreateGenericSkillWithSkillFamily(targetPrefab, "Primary", hidden);
                case SkillSlot.Secondary:
                    return skillLocator.secondary = CreateGenericSkillWithSkillFamily(targetPrefab, "Secondary", hidden);
                case SkillSlot.Utility:
                    return skillLocator.utility = CreateGenericSkillWithSkillFamily(targetPrefab, "Utility", hidden);
                case SkillSlot.Special:
                    return skillLocator.special = CreateGenericSkillWithSkillFamily(targetPrefab, "Special", hidden);
            }
            // Any other SkillSlot value adds nothing to the prefab and returns null after logging.
            Log.Error($"{skillSlot} isn't one of the four stock slots");
            return null;
        }

        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, string familyName, bool hidden = false)
        {
            // The one-name form uses the same string for the slot's skillName and for the family
            // name.
            return CreateGenericSkillWithSkillFamily(targetPrefab, familyName, familyName, hidden);
        }

        // genericSkillName is the slot's skillName, which code looks the slot up by
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, string genericSkillName, string familyName, bool hidden = false)
        {
            GenericSkill skill = targetPrefab.AddComponent<GenericSkill>();
            skill.skillName = genericSkillName;
            skill.hideInCharacterSelect = hidden;

            // Every call makes a new family, so two slots never share one.
            SkillFamily newFamily = ScriptableObject.CreateInstance<SkillFamily>();
            newFamily.name = targetPrefab.name + familyName + "Family";
            // The family starts with no variants. AddSkillsToFamily grows this array, so the first
            // def it adds lands at index 0.
            newFamily.variants = new SkillFamily.Variant[0];

            // The family is stored on the slot so that the Add*Skills helpers below reach it
            // through skillFamily.
            skill._skillFamily = newFamily;

            // The family is registered with the content as soon as it is made, even while it still
            // holds no def.
            Content.AddSkillFamily(newFamily);
            return skill;
        }
        #endregion

        #region skillfamilies
        public static void AddSkillsToFamily(SkillFamily skillFamily, params SkillDef[] skillDefs)
        {
            // Defs are appended in argument order. Passing none leaves the family unchanged.
            foreach (SkillDef skillDef in skillDefs)
            {
                // the variants array is replaced with one slot longer
                SkillFamily.Variant[] variants = new SkillFamily.Variant[skillFamily.variants.Length + 1];
                // Example: a family with 1 variant gets a 2-long array, with the old variant at
                // index 0 and the new def at index 1.
                skillFamily.variants.CopyTo(variants, 0);
                variants[variants.Length - 1] = new SkillFamily.Variant
                {
                    skillDef = skillDef,
                    viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null)
                };
                // The longer array replaces the old one, so the next pass of the loop copies it
                // again and grows it by one more.
                skillFamily.variants = variants;
            }
        }

        public static void AddPrimarySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            // The primary slot must already exist, made by CreateGenericSkillWithSkillFamily with
            // SkillSlot.Primary. Otherwise primary is null here; the other three helpers need
            // their own slots in the same way.
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().primary.skillFamily, skillDefs);
        }

        public static void AddSecondarySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().secondary.skillFamily, skillDefs);
        }

        public static void AddUtilitySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().utility.skillFamily, skillDefs);
        }

        public static void AddSpecialSkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().special.skillFamily, skillDefs);
        }
        #endregion

        #region skilldefs
        public static SkillDef CreateSkillDef(SkillDefInfo skillDefInfo)
        {
            // This gives a plain SkillDef; use the generic form for a subclass.
            return CreateSkillDef<SkillDef>(skillDefInfo);
        }

        // T is the kind of def, e.g. SteppedSkillDef for a combo
        public static T CreateSkillDef<T>(SkillDefInfo skillDefInfo) where T : SkillDef
        {
            // CreateInstance<T> makes a def of the requested subclass, so the caller can set
            // subclass fields, such as stepCount on a SteppedSkillDef, after this returns.
            T skillDef = ScriptableObject.CreateInstance<T>();

            skillDef.skillName = skillDefInfo.skillName;
            // The asset name is the same as skillName.
            skillDef.name = skillDefInfo.skillName;
            skillDef.skillNameToken = skillDefInfo.skillNameToken;
            skillDef.skillDescriptionToken = skillDefInfo.skillDescriptionToken;
            skillDef.keywordTokens = skillDefInfo.keywordTokens;
            skillDef.icon = skillDefInfo.skillIcon;

            skillDef.activationState = skillDefInfo.activationState;
            // This names a state machine by the customName that Prefabs gives it, such as "Body",
            // "Weapon" or "Weapon2".
            skillDef.activationStateMachineName = skillDefInfo.activationStateMachineName;
            skillDef.interruptPriority = skillDefInfo.interruptPriority;

            skillDef.baseRechargeInterval = skillDefInfo.baseRechargeInterval;
            skillDef.baseMaxStock = skillDefInfo.baseMaxStock;
            skillDef.rechargeStock = skillDefInfo.rechargeStock;
            skillDef.requiredStock = skillDefInfo.requiredStock;
            skillDef.stockToConsume = skillDefInfo.stockToConsume;

            skillDef.resetCooldownTimerOnUse = skillDefInfo.resetCooldownTimerOnUse;
            skillDef.fullRestockOnAssign = skillDefInfo.fullRestockOnAssign;
            skillDef.dontAllowPastMaxStocks = skillDefInfo.dontAllowPastMaxStocks;
            skillDef.beginSkillCooldownOnSkillEnd = skillDefInfo.beginSkillCooldownOnSkillEnd;
            skillDef.mustKeyPress = skillDefInfo.mustKeyPress;

            skillDef.isCombatSkill = skillDefInfo.isCombatSkill;
            skillDef.canceledFromSprinting = skillDefInfo.canceledFromSprinting;
            skillDef.cancelSprintingOnActivation = skillDefInfo.cancelSprintingOnActivation;
            skillDef.forceSprintDuringState = skillDefInfo.forceSprintDuringState;

            // Every def is registered with the content when it is made, whether or not it is later
            // added to a family.
            Content.AddSkillDef(skillDef);

            return skillDef;
        }
        #endregion
    }

    /// <summary>
    /// Everything a SkillDef is made from. A field left unset keeps the value written here, so the
    /// four stock counts are 1 unless given.
    /// </summary>
    public class SkillDefInfo
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        /// <summary>
        /// The default is an empty array rather than null, so a def made without keywords still
        /// gets an array.
        /// </summary>
        public string[] keywordTokens = new string[0];
        public Sprite skillIcon;

        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        /// <summary>
        /// When left unset, this keeps the enum's default value.
        /// </summary>
        public InterruptPriority interruptPriority;

        /// <summary>
        /// When left unset, this is 0 seconds.
        /// </summary>
        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;

        public bool resetCooldownTimerOnUse;
        /// <summary>
        /// With this default, a def that is put into a slot starts with full stock unless the
        /// caller turns it off.
        /// </summary>
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool mustKeyPress;

        /// <summary>
        /// Both defaults are true, so a skill counts as combat and ends sprinting unless told
        /// otherwise.
        /// </summary>
        public bool isCombatSkill = true;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;

        /// <summary>
        /// With the empty constructor every field keeps the defaults written above. The survivor's
        /// object initializers then set only the fields they name.
        /// </summary>
        public SkillDefInfo() { }

        // an agile skill can be used while sprinting without ending the sprint
        public SkillDefInfo(string skillName,
                            string skillNameToken,
                            string skillDescriptionToken,
                            Sprite skillIcon,
                            SerializableEntityStateType activationState,
                            string activationStateMachineName,
                            bool agile)
        {
            this.skillName = skillName;
            this.skillNameToken = skillNameToken;
            this.skillDescriptionToken = skillDescriptionToken;
            this.skillIcon = skillIcon;
            this.activationState = activationState;
            this.activationStateMachineName = activationStateMachineName;
            // Example: agile true gives cancelSprintingOnActivation false. canceledFromSprinting
            // stays false, and the stocks stay at 1 and interruptPriority at its default.
            cancelSprintingOnActivation = !agile;
        }
    }
}
