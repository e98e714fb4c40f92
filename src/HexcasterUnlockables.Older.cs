/*
 * Builds the mastery-skin unlockable from a fixed id, the achievement-name token that
 * HexcasterTokens fills, and a sprite from the survivor's asset bundle, then stores it in a static
 * field.
 */
using HexcasterMod.Modules;
using HexcasterMod.Modules.Characters;
using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterUnlockables
    {
        public static UnlockableDef characterUnlockableDef = null;
        public static UnlockableDef masterySkinUnlockableDef = null;

        public static void Init()
        {
            // HexcasterSurvivor.instance must already be set before this runs, because a null
            // instance throws NullReferenceException here.
            masterySkinUnlockableDef = Content.CreateAndAddUnlockbleDef("PELBELIA_HEXCASTER_masteryUnlockable", 
                Tokens.GetAchievementNameToken("PELBELIA_HEXCASTER_masteryAchievement"), 
                HexcasterSurvivor.instance.assetBundle.LoadAsset<Sprite>("texMasteryAchievement"));
        }
    }
}
