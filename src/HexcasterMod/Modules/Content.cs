/*
 * Collects everything the mod adds to the game: bodies, masters, projectiles, survivors,
 * unlockables, skills, skill families, entity states, buffs, effects and network sounds. Each Add
 * or CreateAndAdd call only puts the asset on a list; ContentPacks hands the lists to the game
 * when it gathers its content, so every call has to happen before that (in the plugin's Awake).
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace HexcasterMod.Modules
{
    public static class Content
    {
        internal static List<GameObject> bodyPrefabs = new List<GameObject>();
        internal static List<GameObject> masterPrefabs = new List<GameObject>();
        internal static List<GameObject> projectilePrefabs = new List<GameObject>();

        internal static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        internal static List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();

        internal static List<SkillFamily> skillFamilies = new List<SkillFamily>();
        internal static List<SkillDef> skillDefs = new List<SkillDef>();
        internal static List<Type> entityStates = new List<Type>();

        internal static List<BuffDef> buffDefs = new List<BuffDef>();
        internal static List<EffectDef> effectDefs = new List<EffectDef>();

        internal static List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();

        public static void AddCharacterBodyPrefab(GameObject bodyPrefab)
        {
            bodyPrefabs.Add(bodyPrefab);
        }

        public static void AddMasterPrefab(GameObject masterPrefab)
        {
            masterPrefabs.Add(masterPrefab);
        }

        public static void AddProjectilePrefab(GameObject projectilePrefab)
        {
            projectilePrefabs.Add(projectilePrefab);
        }

        public static void AddSurvivorDef(SurvivorDef survivorDef)
        {
            survivorDefs.Add(survivorDef);
        }

        // the name is the unlockable's identifier, the one an achievement names as its unlockable
        public static UnlockableDef CreateAndAddUnlockbleDef(string name, string nameToken, Sprite achievementIcon)
        {
            UnlockableDef unlockableDef = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockableDef.cachedName = name;
            unlockableDef.nameToken = nameToken;
            unlockableDef.achievementIcon = achievementIcon;

            unlockableDefs.Add(unlockableDef);
            return unlockableDef;
        }

        public static void AddSkillDef(SkillDef skillDef)
        {
            skillDefs.Add(skillDef);
        }

        public static void AddSkillFamily(SkillFamily skillFamily)
        {
            skillFamilies.Add(skillFamily);
        }

        // every state a skill or machine can enter has to be listed, or the game won't run it
        public static void AddEntityState(Type entityState)
        {
            entityStates.Add(entityState);
        }

        public static BuffDef CreateAndAddBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff)
        {
            BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            buffDef.iconSprite = buffIcon;

            buffDefs.Add(buffDef);
            return buffDef;
        }

        // the prefab needs an EffectComponent to be spawned through EffectManager
        public static EffectDef CreateAndAddEffectDef(GameObject effectPrefab)
        {
            EffectDef effectDef = new EffectDef(effectPrefab);

            effectDefs.Add(effectDef);
            return effectDef;
        }

        public static NetworkSoundEventDef CreateAndAddNetworkSoundEventDef(string eventName)
        {
            NetworkSoundEventDef networkSoundEventDef = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            networkSoundEventDef.name = eventName;
            networkSoundEventDef.eventName = eventName;

            networkSoundEventDefs.Add(networkSoundEventDef);
            return networkSoundEventDef;
        }
    }
}
