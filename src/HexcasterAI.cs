/*
 * Builds the AI master that drives a Hexcaster body when the game spawns him as a monster or an
 * ally. The master is a copy of Commando's with his body and his own skill drivers. A BaseAI
 * takes the first driver whose conditions hold, so the list runs from the rarest choice to the
 * plainest: the curse at mid range, a step away when hurt, bolts from afar, the rapier up close,
 * and otherwise walking up to the enemy.
 */
using RoR2;
using RoR2.CharacterAI;
using R2API;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterAI
    {
        private static GameObject masterPrefab;

        public static void Init(GameObject bodyPrefab, string masterName)
        {
            GameObject template = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster");
            masterPrefab = PrefabAPI.InstantiateClone(template, masterName, true);

            masterPrefab.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            if (!masterPrefab.GetComponent<BaseAI>())
            {
                masterPrefab.AddComponent<BaseAI>();
            }

            // Commando's drivers are for Commando's skills
            foreach (AISkillDriver driver in masterPrefab.GetComponents<AISkillDriver>())
            {
                Object.DestroyImmediate(driver);
            }

            // Hexblade's Curse when enemies are near enough to be caught in it
            AISkillDriver curse = AddDriver("UseSpecial", SkillSlot.Special, 0f, 25f, AISkillDriver.MovementType.ChaseMoveTarget);
            curse.requireSkillReady = true;

            // Misty Step away once below half health
            AISkillDriver step = AddDriver("EscapeUtility", SkillSlot.Utility, 0f, 20f, AISkillDriver.MovementType.FleeMoveTarget);
            step.requireSkillReady = true;
            step.maxUserHealthFraction = 0.5f;
            step.shouldSprint = true;
            // Misty Step dashes along the aim, so this driver aims where it moves, away from the enemy
            step.aimType = AISkillDriver.AimType.MoveDirection;

            // Eldritch Blast while keeping distance
            AISkillDriver blast = AddDriver("UseSecondary", SkillSlot.Secondary, 8f, 60f, AISkillDriver.MovementType.StrafeMovetarget);
            blast.requireSkillReady = true;
            blast.activationRequiresTargetLoS = true;

            // the rapier combo, held while in reach
            AddDriver("UsePrimary", SkillSlot.Primary, 0f, 8f, AISkillDriver.MovementType.ChaseMoveTarget);

            AISkillDriver chase = AddDriver("Chase", SkillSlot.None, 0f, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget);
            chase.shouldSprint = true;

            Modules.Content.AddMasterPrefab(masterPrefab);
        }

        private static AISkillDriver AddDriver(string name, SkillSlot skillSlot, float minDistance, float maxDistance, AISkillDriver.MovementType movementType)
        {
            AISkillDriver driver = masterPrefab.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.skillSlot = skillSlot;
            driver.minDistance = minDistance;
            driver.maxDistance = maxDistance;
            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.movementType = movementType;
            driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            return driver;
        }
    }
}
