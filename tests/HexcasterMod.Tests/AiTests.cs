using HexcasterMod.Survivors.Hexcaster;
using Xunit;

namespace HexcasterMod.Tests
{
    // His AI master, spawned by the game as an ally or a monster, fights with his own skills.
    [Collection("game")]
    public class AiTests
    {
        [Fact]
        public void AsAnAllyHeHurtsAndHexesTheMonsterAndHurtHeStepsAway()
        {
            Player.Do("run", "spawn LemurianBody 0 0 8", "spawn HexcasterBody 0 0 5 ally", "wait 1");
            Assert.True(Program.Monster("1").HasBuff(HexcasterBuffs.hexDebuff));
            Assert.True(Program.Monster("1").healthComponent.health < 80f);
            // he walks up to the monster and stays on it, not past it
            Assert.InRange(Program.Monster("2").transform.position.z, 5f, 9f);

            // below half health, as a monster 10m from the player, his Misty Step takes him away, not past him
            Player.Do("run", "spawn HexcasterBody 0 0 10");
            Program.Monster("1").healthComponent.health = 40f;
            Player.Do("wait 1");
            Assert.True(Program.Monster("1").transform.position.z > 20f);
        }
    }
}
