/*
 * Spawns Commando bodies at given coordinates, aims at them, and reads buffs, health and positions
 * off the live bodies. Expected health starts from 110, the spawned monsters' full health as these
 * asserts use it. Exact figures are computed from the player's current damage and the coefficients
 * in HexcasterStaticValues, so a balance change moves the expectations with it. Tests that grant
 * the Patron buff with AddTimedBuff check the empowered variant of the same skill.
 */
using System.Linq;
using HexcasterMod.Survivors.Hexcaster;
using HexcasterMod.Survivors.Hexcaster.Components;
using HexcasterMod.Survivors.Hexcaster.SkillStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace HexcasterMod.Tests
{
    // Each skill as the player uses it, through the example host's inputs.
    [Collection("game")]
    public class SkillTests
    {
        /// <summary>
        /// True while monster n, numbered in spawn order within the current run, carries the hex
        /// debuff.
        /// </summary>
        private static bool Hexed(string n) => Program.Monster(n).HasBuff(HexcasterBuffs.hexDebuff);

        [Fact]
        public void RapierChopsTwiceThenTheSweepHexes()
        {
            Player.Do("pick Primary HexcasterRapier", "run", "spawn CommandoBody 0 0 2", "aim 0 1 2");
            // Zero crit keeps damage deterministic so the exact health check below holds.
            Program.Player().baseCrit = 0f;
            Player.Do("press Primary 0.5");
            // Half a second in, the sweep has not landed yet, so there is no hex.
            Assert.False(Hexed("1"));
            Player.Do("press Primary 1.1");
            Assert.True(Hexed("1"));
            float damage = Program.Player().damage;
            // Two chops and one sweep at the player's damage, to two decimal places; a crit or a
            // missed swing breaks it.
            Assert.Equal(110f - damage * (2 * HexcasterStaticValues.rapierDamageCoefficient + HexcasterStaticValues.sweepDamageCoefficient), Program.Monster("1").healthComponent.health, 2);
            // The rapier loadout shows the sword, where the Hexbreaker loadout in the next test
            // hides it.
            Assert.True(Program.Player().modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild("SwordModel").gameObject.activeSelf);
        }

        [Fact]
        public void HexbreakerPunchesThenBashesOrSlamsUnderThePatronWithTheShieldsShown()
        {
            Player.Do("pick Primary HexcasterHexbreaker", "run", "spawn CommandoBody 0 0 2", "aim 0 1 2", "press Primary 0.6");
            Transform model = Program.Player().modelLocator.modelTransform;
            Assert.True(model.GetComponentsInChildren<Transform>(true).Single(t => t.name == "HexbreakerShieldL").gameObject.activeSelf);
            Assert.False(model.GetComponent<ChildLocator>().FindChild("SwordModel").gameObject.activeSelf);
            Assert.False(Hexed("1"));
            Assert.True(Program.Monster("1").healthComponent.health < 110f);
            // The finisher name is static and outlives each combo, so it is cleared to see only
            // this combo's third hit.
            Hexbreaker.lastThirdHit = null;
            Player.Do("press Primary 0.6");
            Assert.Equal("bash", Hexbreaker.lastThirdHit);
            Assert.True(Hexed("1"));

            // Under the Patron buff the third hit becomes a slam instead of a bash.
            Program.Player().AddTimedBuff(HexcasterBuffs.patronBuff, 10);
            // The combo has carried him forward, so the new monster spawns 2m ahead of where he
            // now stands.
            Player.Do("wait 1", $"spawn CommandoBody 0 0 {Program.Player().transform.position.z + 2f}");
            // one sturdy enough to live through the slam, which hurls him away
            CharacterBody sturdy = Program.Monster("2");
            // Raised base health only counts after RecalculateStats; without it the slam could
            // kill the target and leave no position to measure.
            sturdy.baseMaxHealth = 1000f;
            sturdy.RecalculateStats();
            float distance = sturdy.transform.position.z;
            Player.Do("press Primary 2");
            Assert.Equal("slam", Hexbreaker.lastThirdHit);
            // Hurled more than 30m further along z from where it stood.
            Assert.True(sturdy.transform.position.z > distance + 30f);
        }

        [Fact]
        public void EldritchBlastHexesThenHomesOnTheHexedAndThePatronBoltBurstsWider()
        {
            // Two monsters 30m out at x=6 and x=12; only the first, aimed at, may get hexed.
            Player.Do("pick Secondary HexcasterEldritchBlast", "run", "spawn CommandoBody 6 0 30", "spawn CommandoBody 12 0 30", "aim 6 1 30", "press Secondary", "wait 1");
            Assert.True(Hexed("1"));
            Assert.False(Hexed("2"));
            // a direct hit deals the full 320%
            float health = Program.Monster("1").healthComponent.health;
            // A clean hit with no hex yet deals exactly damage times the blast coefficient, to two
            // decimal places.
            Assert.Equal(110f - Program.Player().damage * HexcasterStaticValues.eldritchBlastDamageCoefficient, health, 2);
            // aimed 11 degrees wide of the hexed one, the bolt turns onto it
            Player.Do("aim 0 1 30", "press Secondary", "wait 1");
            Assert.True(Program.Monster("1").healthComponent.health < health);
            Assert.Equal(110f, Program.Monster("2").healthComponent.health);
            // one walking at him into the bolt takes the direct hit too
            Player.Do("run", "spawn CommandoBody 0 0 20.4", "aim 0 1 20.4", "press Secondary", "wait 1.5");
            Assert.Equal(health, Program.Monster("1").healthComponent.health, 2);

            // the Patron's bolt bursts wide enough to reach the one 6m beside where it lands
            Player.Do("run", "spawn CommandoBody 6 0 30", "spawn CommandoBody 12 0 30", "aim 6 1 30");
            // With the Patron buff the blast's burst reaches the monster 6m past the aimed one.
            Program.Player().AddTimedBuff(HexcasterBuffs.patronBuff, 10);
            Player.Do("press Secondary", "wait 0.5");
            Assert.True(Program.Monster("2").healthComponent.health < 110f);
        }

        [Fact]
        public void EldritchStormSeeksAndHexesTheFoesAhead()
        {
            // Neither monster is aimed at directly: they stand 8m either side of the line of fire
            // at 20m.
            Player.Do("pick Secondary HexcasterEldritchStorm", "run", "spawn CommandoBody -8 0 20", "spawn CommandoBody 8 0 20", "aim 0 1 20", "press Secondary", "wait 1");
            Assert.True(Hexed("1") && Hexed("2"));
            Assert.True(Program.Monster("1").healthComponent.health < 110f && Program.Monster("2").healthComponent.health < 110f);
        }

        [Fact]
        public void GraspOfHadarHexesAndPullsOrLeapsToAHeavyTarget()
        {
            Player.Do("pick Secondary HexcasterGraspOfHadar", "run", "spawn CommandoBody 0 0 20", "aim 0 1 20", "press Secondary", "wait 0.5");
            Assert.True(Hexed("1"));
            // Pulled from 20m to within 10m, while he stays on the spot.
            Assert.True(Program.Monster("1").transform.position.z < 10f);
            Assert.Equal(0f, Program.Player().transform.position.z);

            Player.Do("run", "spawn CommandoBody 0 0 20");
            // Marking it a champion makes it heavy, so he leaps to it instead of dragging it.
            Program.Monster("1").isChampion = true;
            Player.Do("aim 0 1 20", "press Secondary", "wait 0.3");
            // not pulled: only its own steps bring it nearer
            Assert.True(Program.Monster("1").transform.position.z > 15f);
            // He has moved more than 5m toward it.
            Assert.True(Program.Player().transform.position.z > 5f);
        }

        [Fact]
        public void MistyStepMovesHimHiddenAndUnderThePatronCutsThroughMonsters()
        {
            Player.Do("pick Utility HexcasterMistyStep", "run", "spawn CommandoBody 0 0 8", "aim 0 1 20", "press Utility 0.1");
            // Mid-step his model is hidden by exactly one invisibility count, released once the
            // step ends.
            Assert.Equal(1, Program.Player().modelLocator.modelTransform.GetComponent<CharacterModel>().invisibilityCount);
            Player.Do("wait 0.3");
            Assert.Equal(0, Program.Player().modelLocator.modelTransform.GetComponent<CharacterModel>().invisibilityCount);
            // Aimed at 20m, he ends past the monster standing at 8m without harming it.
            Assert.True(Program.Player().transform.position.z > 10f);
            Assert.Equal(110f, Program.Monster("1").healthComponent.health);

            // The cut counter is static and cumulative, so the check compares against its value
            // before this step.
            int cuts = MistyStep.patronCuts;
            Program.Player().AddTimedBuff(HexcasterBuffs.patronBuff, 10);
            // Aiming back toward -20 takes him through the monster again, this time with the
            // Patron buff.
            Player.Do("aim 0 1 -20", "press Utility 0.3");
            Assert.Equal(cuts + 1, MistyStep.patronCuts);
            Assert.True(Hexed("1"));
            Assert.True(Program.Monster("1").healthComponent.health < 110f);
        }

        [Fact]
        public void ArmorOfAgathysWardsHexesAndStrikesBackWithThePlatesShownWhileItLasts()
        {
            Player.Do("pick Utility HexcasterArmorOfAgathys", "run", "spawn CommandoBody 0 0 5");
            CharacterBody player = Program.Player();
            player.baseCrit = 0f;
            Player.Do("press Utility 0.3");
            PatronArmor armor = player.GetComponent<PatronArmor>();
            Transform plate = player.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true).First(t => t.name.StartsWith("PatronArmor_"));
            // The barrier starts between 30 and the Agathys fraction of 110.
            Assert.InRange(player.healthComponent.barrier, 30f, 110f * HexcasterStaticValues.agathysBarrierFraction);
            Assert.True(player.HasBuff(HexcasterBuffs.agathysBuff));
            Assert.True(armor.Shown && plate.gameObject.activeSelf);

            // Monster 1 attacks him; striking the ward hexes and slows it.
            Player.Do("attack 1 5");
            Assert.True(Hexed("1"));
            Assert.True(Program.Monster("1").HasBuff(RoR2Content.Buffs.Slow60));
            // hexed first, so the retaliation takes the hex bonus too
            Assert.Equal(110f - player.damage * HexcasterStaticValues.agathysRetaliateCoefficient * (1f + HexcasterStaticValues.hexDamageBonus), Program.Monster("1").healthComponent.health, 1);

            // Once the duration runs out, the buff ends and every plate is hidden again.
            Player.Do($"wait {HexcasterStaticValues.agathysDuration}");
            Assert.False(player.HasBuff(HexcasterBuffs.agathysBuff));
            Assert.False(armor.Shown || plate.gameObject.activeSelf);
        }

        [Fact]
        public void HexbladesCurseBlastsHexesBrandsAndWithers()
        {
            // The monster at 15m is inside the curse's burst.
            Player.Do("run", "spawn CommandoBody 0 0 15", "press Special 0.6");
            Assert.True(Hexed("1"));
            Assert.True(Program.Player().HasBuff(HexcasterBuffs.cursebrandBuff));
            float health = Program.Monster("1").healthComponent.health;
            Assert.True(health < 110f);
            // With no further input its health keeps dropping over the next second.
            Player.Do("wait 1.1");
            Assert.True(Program.Monster("1").healthComponent.health < health);
        }

        [Fact]
        public void LifedrinkerAndHungerOfHadarWorkThroughASkillOverride()
        {
            // The monster's attack lowers his health first, so the heal from Lifedrinker can show
            // as a rise.
            Player.Do("run", "spawn CommandoBody 0 0 2", "aim 0 1 2", "attack 1 60", "press Special 0.6", "override Primary HexcasterLifedrinker");
            float health = Program.Player().healthComponent.health;
            Player.Do("press Primary 0.6");
            Assert.True(Program.Player().healthComponent.health > health);

            // the zone opens on the ground where he aims, not at his feet
            Player.Do("run", "spawn CommandoBody 0 0 14", "spawn CommandoBody 0 0 -6", "override Special HexcasterHungerOfHadar", "aim 0 0 14", "press Special 0.6");
            Assert.True(Hexed("1"));
            Assert.True(Program.Monster("1").HasBuff(RoR2Content.Buffs.Slow50));
            Assert.True(Program.Monster("1").healthComponent.health < 110f);
            // The monster 6m behind him stays untouched, which would fail if the zone opened at
            // his feet.
            Assert.Equal(110f, Program.Monster("2").healthComponent.health);
        }
    }
}
