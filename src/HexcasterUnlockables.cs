/*
 * Creates the mastery skin's unlockable and keeps it in a static field. It is named with the
 * achievement name token that the token builder gives text to, and it uses the
 * texMasteryAchievement sprite. The sprite is read through
 * CharacterBase<HexcasterSurvivor>.instance, so that instance and its asset bundle must exist
 * before Init runs.
 */
using HexcasterMod.Modules;
using HexcasterMod.Modules.Characters;
using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterUnlockables
    {
        //used to store an unlockable definition, allowing us to later on edit the name, unlock condition, description, etc
        public static UnlockableDef characterUnlockableDef = null;
        public static UnlockableDef masterySkinUnlockableDef = null;

        public static void Init()
        {
            masterySkinUnlockableDef = Modules.Content.CreateAndAddUnlockbleDef("PELBELIA_HEXCASTER_masteryUnlockable",
                Tokens.GetAchievementNameToken("PELBELIA_HEXCASTER_masteryAchievement"),
                Modules.Characters.CharacterBase<HexcasterSurvivor>.instance.assetBundle.LoadAsset<Sprite>("texMasteryAchievement"));
        }
    }
}
