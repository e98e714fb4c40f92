/*
 * Names the mastery achievement and its unlockable, and gives the body and the difficulty
 * coefficient that its base class requires.
 */
using HexcasterMod.Modules.Achievements;
using HexcasterMod.Modules.Characters;
using RoR2;

namespace HexcasterMod.Survivors.Hexcaster.Achievements
{
    [RegisterAchievement(identifier, unlockableIdentifier, null, 10, null)]
    public class HexcasterMasteryAchievement : BaseMasteryAchievement
    {
        public const string identifier = "PELBELIA_HEXCASTER_masteryAchievement";
        public const string unlockableIdentifier = "PELBELIA_HEXCASTER_masteryUnlockable";

        /// <summary>
        /// Read through the survivor's static instance, which must exist by the time this is read.
        /// </summary>
        public override string RequiredCharacterBody => HexcasterSurvivor.instance.bodyName;
        public override float RequiredDifficultyCoefficient => 3;
    }
}
