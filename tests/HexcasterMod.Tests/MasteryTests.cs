/*
 * Checks the mastery unlock in the shared achievement state: a Normal win and a Hard win whose
 * stage was played as Commando leave it locked, while a Hard win as him unlocks it and prints the
 * line. The unlock persists, so the cases that must fail come first.
 */
using HexcasterMod.Survivors.Hexcaster.Achievements;
using RoR2;
using Xunit;

namespace HexcasterMod.Tests
{
    [Collection("game")]
    public class MasteryTests
    {
        private static bool Unlocked => AchievementManager.unlocked.Contains(HexcasterMasteryAchievement.unlockableIdentifier);

        [Fact]
        public void AWinAsHimAtCoefficientThreeUnlocksTheMasterySkin()
        {
            Player.Do("run Normal", "win");
            Assert.False(Unlocked);

            // the same run's next stage played as another survivor
            Player.Do("run Hard");
            // The new body prefab makes the next stage spawn the player as Commando within the
            // same run.
            Program.Player().master.bodyPrefab = BodyCatalog.FindBodyPrefab("CommandoBody");
            Player.Do("stage blackbeach", "win");
            Assert.False(Unlocked);

            Assert.Contains("Achievement unlocked: " + HexcasterMasteryAchievement.identifier, Player.Do("run Hard", "win"));
            Assert.True(Unlocked);
        }
    }
}
