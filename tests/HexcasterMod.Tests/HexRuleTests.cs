/*
 * Checks the hex rules by driving the shared loaded game with Player.Do commands and hand-built
 * hits, then comparing health, buff timers and counters with HexcasterStaticValues. Each test
 * opens with "run" for a fresh run, and monsters are named by spawn order, so "1" is the first
 * body spawned. A Commando's 110 full health, seen in the asserts, is the baseline for the damage
 * sums. HexcasterSurvivor.patronArcsReleased is a static count that outlives each test, so it is
 * only compared with a snapshot taken in the same test.
 */
using System.Linq;
using HexcasterMod.Survivors.Hexcaster;
using R2API;
using RoR2;
using Xunit;

namespace HexcasterMod.Tests
{
    // The rules in HexcasterSurvivor's damage and death hooks that the skills rest on.
    [Collection("game")]
    public class HexRuleTests
    {
        // A hit as the game deals it, through the damage hooks
        private static void Hit(CharacterBody target, CharacterBody attacker, float damage, DamageSource source, DamageAPI.ModdedDamageType? type = null)
        {
            // Attacker and inflictor are both the attacker's object, and the hit lands at the
            // target's core. The source rides in the DamageTypeCombo, which is how the hooks tell
            // a primary hit from a secondary one.
            var info = new DamageInfo { damage = damage, attacker = attacker.gameObject, inflictor = attacker.gameObject, position = target.corePosition, damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source) };
            // A modded type such as lifedrink or grasp pull is attached only when given, so a
            // plain hit carries none.
            if (type.HasValue) DamageAPI.AddModdedDamageType(info, type.Value);
            // Going through TakeDamage, not setting health directly, is what makes the mod's
            // damage hooks run.
            target.healthComponent.TakeDamage(info);
        }

        [Fact]
        public void HexedTargetsTakeTheBonusAndOnlyThenLifedrinkHeals()
        {
            // Monster 1 first hits the player for 60, leaving room below full health so the
            // lifedrink heal below is not lost to a cap.
            Player.Do("run", "spawn CommandoBody 0 0 20", "attack 1 60");
            CharacterBody player = Program.Player();
            float health = player.healthComponent.health;
            // Unhexed, the 10 lands as is (110 to 100) and lifedrink heals nothing.
            Hit(Program.Monster("1"), player, 10f, DamageSource.Primary, HexcasterDamageTypes.lifedrink);
            Assert.Equal(100f, Program.Monster("1").healthComponent.health, 3);
            Assert.Equal(health, player.healthComponent.health);

            Program.Monster("1").AddTimedBuff(HexcasterBuffs.hexDebuff, 2f);
            Hit(Program.Monster("1"), player, 10f, DamageSource.Primary, HexcasterDamageTypes.lifedrink);
            // Hexed, the same 10 is raised by the hex bonus, the monster drops from 100 by that
            // amount, and the heal is the raised amount times the lifedrinker fraction.
            float dealt = 10f * (1f + HexcasterStaticValues.hexDamageBonus);
            Assert.Equal(100f - dealt, Program.Monster("1").healthComponent.health, 3);
            Assert.Equal(health + dealt * HexcasterStaticValues.lifedrinkerHealFraction, player.healthComponent.health, 3);
        }

        [Fact]
        public void PrimaryHitsExtendTheHexUpToItsDuration()
        {
            Player.Do("run", "spawn CommandoBody 0 0 20");
            Program.Monster("1").AddTimedBuff(HexcasterBuffs.hexDebuff, 2f);
            // The same TimedBuff object the hooks change is held and read here, so each extension
            // shows in its timer.
            CharacterBody.TimedBuff hex = Program.Monster("1").timedBuffs.Single(t => t.buffIndex == HexcasterBuffs.hexDebuff.buffIndex);
            // A secondary hit leaves the 2 s timer alone; no wait runs between these calls, so the
            // timer is compared exactly.
            Hit(Program.Monster("1"), Program.Player(), 1f, DamageSource.Secondary);
            Assert.Equal(2f, hex.timer);
            Hit(Program.Monster("1"), Program.Player(), 1f, DamageSource.Primary);
            Assert.Equal(2f + HexcasterStaticValues.rapierHexExtend, hex.timer);
            // Set 0.1 s short of the full duration, the next primary extension is cut off at
            // hexDuration instead of going past it.
            hex.timer = HexcasterStaticValues.hexDuration - 0.1f;
            Hit(Program.Monster("1"), Program.Player(), 1f, DamageSource.Primary);
            Assert.Equal(HexcasterStaticValues.hexDuration, hex.timer);
        }

        [Fact]
        public void PatronArcsComeOnlyFromTheRapierUnderThePatronBuff()
        {
            Player.Do("pick Primary HexcasterRapier", "run", "spawn CommandoBody 0 0 2", "spawn CommandoBody 4 0 4", "aim 0 1 2");
            int arcs = HexcasterSurvivor.patronArcsReleased;
            // Without the patron buff, a rapier swing releases no arcs.
            Player.Do("press Primary 0.3");
            Assert.Equal(arcs, HexcasterSurvivor.patronArcsReleased);
            Program.Player().AddTimedBuff(HexcasterBuffs.patronBuff, 10f);
            Player.Do("wait 0.5", "press Primary 0.3");
            Assert.True(HexcasterSurvivor.patronArcsReleased > arcs);

            // A fresh run, this time with the Hexbreaker as primary, in the same layout and under
            // the patron buff.
            Player.Do("pick Primary HexcasterHexbreaker", "run", "spawn CommandoBody 0 0 2", "spawn CommandoBody 4 0 4", "aim 0 1 2");
            Program.Player().AddTimedBuff(HexcasterBuffs.patronBuff, 10f);
            arcs = HexcasterSurvivor.patronArcsReleased;
            Player.Do("press Primary 0.3");
            // The Hexbreaker swing does land on monster 1, so an unchanged arc count is not down
            // to a miss.
            Assert.True(Program.Monster("1").healthComponent.health < 110f);
            Assert.Equal(arcs, HexcasterSurvivor.patronArcsReleased);
        }

        [Theory]
        [InlineData(20f, false, false, true)]
        [InlineData(4f, false, false, false)]
        [InlineData(20f, true, false, false)]
        [InlineData(20f, false, true, false)]
        public void TheGraspPullSkipsCloseHeavyAndPlayerBodies(float distance, bool heavy, bool player, bool pulled)
        {
            // Rows: a Commando 20 m off is pulled; one 4 m off, one marked as a champion, or the
            // player hit by monster 1 is not.
            Player.Do("run", $"spawn CommandoBody 0 0 {distance}");
            Program.Monster("1").isChampion = heavy;
            CharacterBody victim = player ? Program.Player() : Program.Monster("1");
            Hit(victim, player ? Program.Monster("1") : Program.Player(), 1f, DamageSource.Secondary, HexcasterDamageTypes.graspPull);
            // A pull is seen as any nonzero velocity on the victim's motor right after the hit.
            Assert.Equal(pulled, victim.characterMotor.velocity != UnityEngine.Vector3.zero);
        }

        [Fact]
        public void AgathysRetaliatesOncePerAttackerEveryQuarterSecondAndNeverOnAllies()
        {
            Player.Do("pick Utility HexcasterArmorOfAgathys", "run", "spawn CommandoBody 0 0 5", "spawn CommandoBody 0 0 -5 ally");
            // Crits are also turned off on the live body, so the retaliation sums are exact.
            Program.Player().baseCrit = 0f;
            Player.Do("press Utility 0.3");
            // The player's damage times the Agathys coefficient, raised by the hex bonus, so the
            // attacker is expected to be hexed by the time the retaliation lands.
            float retaliation = Program.Player().damage * HexcasterStaticValues.agathysRetaliateCoefficient * (1f + HexcasterStaticValues.hexDamageBonus);
            // Two hits from monster 1 with no time between them bring only one retaliation.
            Player.Do("attack 1 1", "attack 1 1");
            Assert.Equal(110f - retaliation, Program.Monster("1").healthComponent.health, 2);
            // After 0.25 s, the same attacker draws a second one.
            Player.Do("wait 0.25", "attack 1 1");
            Assert.Equal(110f - 2f * retaliation, Program.Monster("1").healthComponent.health, 2);

            // Monster 2 is an ally; its hit neither hexes it nor hurts it.
            Player.Do("attack 2 1");
            Assert.False(Program.Monster("2").HasBuff(HexcasterBuffs.hexDebuff));
            Assert.Equal(110f, Program.Monster("2").healthComponent.health);
        }

        [Fact]
        public void AHexedDeathHealsTheMinionsOwnerElseTheNearestCaster()
        {
            // Monster 1 at z 30, a Hexcaster ally 2 m from it as monster 2, a Commando ally at z
            // -5 as monster 3, and monster 4 at z 32; monster 1 then takes the player from 110 to
            // 60.
            Player.Do("run", "spawn CommandoBody 0 0 30", "spawn HexcasterBody 2 0 30 ally", "spawn CommandoBody 0 0 -5 ally", "spawn CommandoBody 0 0 32", "attack 1 50");
            CharacterBody player = Program.Player(), near = Program.Monster("2");
            // Monster 3 becomes the player's minion, so a kill it makes heals its owner.
            Program.Monster("3").master.minionOwnership.SetOwner(player.master);
            near.healthComponent.health = 50f;

            Program.Monster("1").AddTimedBuff(HexcasterBuffs.hexDebuff, 5f);
            // Killed by the minion, monster 1 heals the owner even though the Hexcaster ally
            // stands nearer. 110 is the full health of both the player and the victim; the second
            // case shows the heal scales by the healer's own full health.
            Program.Monster("1").healthComponent.Suicide(Program.Monster("3").gameObject);
            Assert.Equal(60f + 110f * HexcasterStaticValues.hexKillHealFraction, player.healthComponent.health, 2);
            Assert.Equal(50f, near.healthComponent.health);

            Program.Monster("4").AddTimedBuff(HexcasterBuffs.hexDebuff, 5f);
            // With no attacker, the heal goes to the ally about 2.8 m from monster 4, by that
            // ally's own full health.
            Program.Monster("4").healthComponent.Suicide();
            Assert.Equal(50f + near.healthComponent.fullHealth * HexcasterStaticValues.hexKillHealFraction, near.healthComponent.health, 2);
        }

        [Fact]
        public void TheHexSpreadsToUnhexedNeighboursFirstAndFurtherUnderCursebrand()
        {
            Player.Do("run", "spawn CommandoBody 0 0 30", "spawn CommandoBody 2 0 30", "spawn CommandoBody 4 0 30", "spawn CommandoBody 6 0 30",
                "spawn CommandoBody 8 0 30", "spawn CommandoBody 10 0 30");
            Program.Monster("1").AddTimedBuff(HexcasterBuffs.hexDebuff, 5f);
            Program.Monster("2").AddTimedBuff(HexcasterBuffs.hexDebuff, 5f);
            // Killing hexed monster 1 passes the hex over already-hexed monster 2 to monster 3,
            // and no further than that one body.
            Player.Do("kill 1");
            Assert.True(Program.Monster("3").HasBuff(HexcasterBuffs.hexDebuff));
            Assert.False(Program.Monster("4").HasBuff(HexcasterBuffs.hexDebuff));

            // After the special, killing monster 3 hexes monsters 4, 5 and 6, which stand 2, 4 and
            // 6 m from it.
            Player.Do("press Special 0.6", "kill 3");
            Assert.True(new[] { "4", "5", "6" }.All(n => Program.Monster(n).HasBuff(HexcasterBuffs.hexDebuff)));
        }
    }
}
