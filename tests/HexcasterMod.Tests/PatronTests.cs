/*
 * Exercises the patron cycle on the shared loaded game. Hits and kills on hexed monsters add
 * favor, read as the stack count of the favor buff. A full bar grants the timed patron buff and
 * its orbiting blade, and hexed kills rise as player-owned specters. The HUD bar and the blade
 * trail follow along. Some tests lower HexcasterStaticValues fields or edit
 * PatronController.specterBlacklist, which outlive a test in the shared game, and put them back in
 * finally blocks.
 */
using System.Linq;
using HexcasterMod.Survivors.Hexcaster;
using HexcasterMod.Survivors.Hexcaster.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace HexcasterMod.Tests
{
    [Collection("game")]
    public class PatronTests
    {
        /// <summary>
        /// Read from whatever body the player has now, so it follows each new run's body.
        /// </summary>
        private static int Favor => Program.Player().GetBuffCount(HexcasterBuffs.favorBuff);

        /// <summary>
        /// The longest time left on any patron buff. DefaultIfEmpty gives 0 when there is none,
        /// where Max on an empty sequence would throw.
        /// </summary>
        private static float PatronTime => Program.Player().timedBuffs.Where(t => t.buffIndex == HexcasterBuffs.patronBuff.buffIndex).Select(t => t.timer).DefaultIfEmpty(0f).Max();

        // n lemurians around the player, all hexed by the special's burst
        private static void SpawnHexed(int n)
        {
            // Spaced 0.7 rad apart on a 6 m circle: i = 1 sits near (4.59, 3.87). From i = 9 (6.3
            // rad) the ring passes a full turn, so later bodies fall between earlier ones.
            for (int i = 0; i < n; i++)
                Player.Do($"spawn LemurianBody {6 * Mathf.Cos(i * 0.7f)} 0 {6 * Mathf.Sin(i * 0.7f)}");
            Player.Do("press Special 0.5", "wait 0.5");
        }

        [Fact]
        public void HexedHitsAndKillsFillFavorWhichDrains()
        {
            // The first secondary hexes a monster that was not yet hexed, which earns no favor.
            Player.Do("run", "spawn CommandoBody 0 0 30", "aim 0 1 30", "press Secondary 0.1", "wait 1");
            Assert.True(Program.Monster("1").HasBuff(HexcasterBuffs.hexDebuff));
            Assert.Equal(0, Favor);
            // The second lands on a hexed monster and gives favor.
            Player.Do("press Secondary 0.1", "wait 1");
            int afterHit = Favor;
            Assert.True(afterHit > 0);
            Player.Do("kill 1");
            // favorPerKill is cast to int because favor is counted in whole buff stacks.
            Assert.Equal(afterHit + (int)HexcasterStaticValues.favorPerKill, Favor);
            // Favor holds for at least 5 s after the kill and is all gone 10 s after it.
            Player.Do("wait 5");
            Assert.Equal(afterHit + (int)HexcasterStaticValues.favorPerKill, Favor);
            Player.Do("wait 5");
            Assert.Equal(0, Favor);
        }

        [Fact]
        public void FullFavorSummonsThePatronWhoseBladeStrikesAndWhoLeaves()
        {
            Player.Do("run");
            // Monsters 1 to 17; sixteen hexed kills fall short of full favor, and the seventeenth
            // fills it.
            SpawnHexed(17);
            for (int i = 1; i <= 16; i++) Player.Do("kill " + i);
            Assert.False(Program.Player().HasBuff(HexcasterBuffs.patronBuff));
            Player.Do("kill 17");
            CharacterBody player = Program.Player();
            Assert.True(player.HasBuff(HexcasterBuffs.patronBuff));
            // Summoning spends the favor, back to 0.
            Assert.Equal(0, Favor);
            float duration = PatronTime;

            // with nothing to strike, the blade orbits above him
            Player.Do("wait 1");
            // The blade must hover 4 to 6 m out horizontally and 2.5 to 4.5 m above the player's
            // core.
            PatronBlade blade = Object.FindObjectOfType<PatronBlade>();
            Assert.NotNull(blade);
            Vector3 offset = blade.transform.position - player.corePosition;
            Assert.InRange(new Vector2(offset.x, offset.z).magnitude, 4f, 6f);
            Assert.InRange(offset.y, 2.5f, 4.5f);

            // it dives at a monster and strikes with a blast that hexes
            Player.Do("spawn LemurianBody 10 0 10");
            // Spawn names keep counting through the run, dead bodies included, so the new lemurian
            // is 18.
            CharacterBody monster = Program.Monster("18");
            // Up to 30 waits of 0.1 s, 3 s in all, for the blade to reach and hex it.
            for (int i = 0; i < 30 && !monster.HasBuff(HexcasterBuffs.hexDebuff); i++) Player.Do("wait 0.1");
            Assert.True(monster.HasBuff(HexcasterBuffs.hexDebuff));
            Assert.True(monster.healthComponent.health < monster.healthComponent.fullHealth);

            // a hexed kill extends it, up to the cap
            float before = PatronTime;
            Player.Do("kill 18");
            // One hexed kill adds patronTimePerKill, within 0.1 s.
            Assert.InRange(PatronTime - before, HexcasterStaticValues.patronTimePerKill - 0.1f, HexcasterStaticValues.patronTimePerKill + 0.1f);
            float cap = HexcasterStaticValues.patronMaxDuration;
            Player.Do("spawn LemurianBody 20 0 20");
            Program.Monster("19").AddTimedBuff(HexcasterBuffs.hexDebuff, 10f);
            // The cap is lowered to 0.5 s above the time left, so the next hexed kill is clamped
            // there. The finally block restores the shared static even when the assert fails.
            HexcasterStaticValues.patronMaxDuration = PatronTime + 0.5f;
            try
            {
                Player.Do("kill 19");
                Assert.Equal(HexcasterStaticValues.patronMaxDuration, PatronTime, 0.05f);
            }
            finally { HexcasterStaticValues.patronMaxDuration = cap; }

            // Waiting a second past the time left ends the buff. The blade goes only a moment
            // later, hence the extra 0.1 s before it is looked for.
            Player.Do("wait " + (PatronTime + 1f));
            Assert.False(Program.Player().HasBuff(HexcasterBuffs.patronBuff));
            Player.Do("wait 0.1");
            Assert.Null(Object.FindObjectOfType<PatronBlade>());
        }
    
        [Fact]
        public void HexedKillsRiseAsCappedSpectersAndMistyStepSwapsWithOne()
        {
            Player.Do("run");
            SpawnHexed(4);
            CharacterMaster player = Program.Player().master;
            CharacterMaster[] specters = new CharacterMaster[4];
            for (int i = 1; i <= 4; i++)
            {
                Player.Do("kill " + i);
                // The specter that just rose is taken as the last specter-buffed body in
                // CharacterBody's instance list.
                specters[i - 1] = CharacterBody.readOnlyInstancesList.Last(b => b.HasBuff(HexcasterBuffs.specterBuff)).master;
            }
            Player.Do("wait 0.1");
            // the oldest one went when the fourth rose
            Assert.False(specters[0]);
            // Three are left after four kills, so this checks the cap as it stands by default.
            foreach (CharacterMaster specter in specters.Skip(1))
            {
                CharacterBody body = specter.GetBody();
                Assert.Same(player, specter.minionOwnership.ownerMaster);
                Assert.Equal(TeamIndex.Player, body.teamComponent.teamIndex);
                Assert.True(body.HasBuff(HexcasterBuffs.specterBuff));
                Assert.Equal(40f, body.healthComponent.fullHealth);
                Assert.Equal(HexcasterStaticValues.specterDuration, specter.GetComponent<MasterSuicideOnTimer>().lifeTimer);
                Assert.Equal("matHexcasterSpecter", body.modelLocator.modelTransform.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.name);
            }

            // Misty Step aimed at one swaps places with it
            CharacterBody target = specters[3].GetBody();
            // Both positions are kept before the cast, so the swap can be checked exactly in each
            // direction.
            Vector3 there = target.footPosition, here = Program.Player().footPosition;
            // Aiming at the specter's core makes it the Misty Step target.
            Player.Do($"aim {target.corePosition.x} {target.corePosition.y} {target.corePosition.z}", "press Utility 0.1");
            Assert.Equal(there, Program.Player().footPosition);
            Assert.Equal(here, target.footPosition);

            // and they go when their time is up
            Player.Do("wait " + HexcasterStaticValues.specterDuration);
            // All four, including the one already gone, must be destroyed after specterDuration.
            Assert.All(specters, s => Assert.False(s));
        }
    
        [Fact]
        public void HudBarFollowsHisFavorAndThePatronsTimeLeft()
        {
            Player.Do("run", "wait 0.1");
            PatronFavorHud bar = Object.FindObjectOfType<PatronFavorHud>();
            // The bar sits on the HUD that follows the player's body.
            Assert.Same(Program.Player().gameObject, bar.GetComponent<RoR2.UI.HUD>().targetBodyObject);
            Transform root = bar.transform.Find("HexcasterFavorBar");
            UnityEngine.UI.Image fill = root.Find("Fill").GetComponent<UnityEngine.UI.Image>();
            RoR2.UI.HGTextMeshProUGUI label = root.GetComponentInChildren<RoR2.UI.HGTextMeshProUGUI>();
            Assert.True(root.gameObject.activeSelf);
            // Before any favor, the label reads 0% with two spaces before the number, and the fill
            // is empty.
            Assert.Equal("PATRON'S FAVOR  0%", label.text);
            Assert.Equal(0f, fill.fillAmount);

            // The secondary only hexes the lemurian; the 6% comes after the kill.
            Player.Do("spawn LemurianBody 0 0 8", "aim 0 1 8", "press Secondary 0.1", "wait 1", "kill 1");
            Assert.Equal("PATRON'S FAVOR  6%", label.text);
            float some = fill.fillAmount;
            // The fill only has to be between 0.01 and half; its exact scale is not pinned.
            Assert.InRange(some, 0.01f, 0.5f);

            // Adding 100 favor summons the patron, and after a step the label switches to the time
            // left, rounded up to whole seconds.
            Program.Player().GetComponent<PatronController>().AddFavor(100f);
            Player.Do("wait 0.1");
            Assert.Equal($"PATRON  {Mathf.CeilToInt(PatronTime)}s", label.text);
            float full = fill.fillAmount;
            // The fill first rises above the favor level, then drops after 5 s, so under the
            // patron it tracks the time left.
            Assert.True(full > some);
            Player.Do("wait 5");
            Assert.Equal($"PATRON  {Mathf.CeilToInt(PatronTime)}s", label.text);
            Assert.True(fill.fillAmount < full);
        }

        [Fact]
        public void BladeTrailFollowsASwing()
        {
            Player.Do("pick Primary HexcasterRapier", "run", "wait 0.1");
            BladeTrail trail = Program.Player().modelLocator.modelTransform.GetComponentInChildren<BladeTrail>();
            Assert.False(trail.emitting);
            bool emitted = false;
            Player.Do("aim 0 1 5");
            // Twenty short presses, with emitting sampled after each, since the trail only has to
            // be on during part of a swing.
            for (int i = 0; i < 20; i++) { Player.Do("press Primary 0.03"); emitted |= trail.emitting; }
            Assert.True(emitted);
            Mesh ribbon = GameObject.Find("HexBladeTrail").GetComponent<MeshFilter>().sharedMesh;
            Assert.NotEmpty(ribbon.vertices);
            // After two idle seconds the trail stops and its ribbon mesh is emptied.
            Player.Do("wait 2");
            Assert.False(trail.emitting);
            Assert.Empty(ribbon.vertices);
        }
    
        // favor from hits on a hexed monster, by the hit's source; damage over time gives none
        [Theory]
        [InlineData(DamageSource.Primary, false, 1f, 2, 3)]     // 1.5 a hit
        [InlineData(DamageSource.Secondary, false, 0.5f, 2, 3)] // 3 scaled by the proc coefficient
        [InlineData(DamageSource.Secondary, false, 4f, 1, 3)]   // the coefficient counts up to 1
        [InlineData(DamageSource.Special, false, 1f, 1, 2)]
        [InlineData(DamageSource.Utility, false, 1f, 4, 0)]
        [InlineData(DamageSource.Primary, true, 1f, 4, 0)]
        public void FavorPerHitSource(DamageSource source, bool dot, float proc, int hits, int favor)
        {
            // A lemurian 30 m off, hexed by hand for 10 s so each hit lands on a hexed body.
            Player.Do("run", "spawn LemurianBody 0 0 30");
            CharacterBody monster = Program.Monster("1");
            monster.AddTimedBuff(HexcasterBuffs.hexDebuff, 10f);
            // Hits of 1 damage go straight to TakeDamage with the row's proc coefficient, and the
            // DoT flag marks damage over time. In the second row, 3 × 0.5 gives 1.5 a hit, so two
            // hits give 3.
            for (int i = 0; i < hits; i++)
                monster.healthComponent.TakeDamage(new DamageInfo
                {
                    damage = 1f, attacker = Program.Player().gameObject, procCoefficient = proc, position = monster.corePosition,
                    damageType = new DamageTypeCombo(dot ? DamageType.DoT : DamageType.Generic, DamageTypeExtended.Generic, source),
                });
            Player.Do("wait 0.1");
            Assert.Equal(favor, Favor);
        }

        [Fact]
        public void NoSpecterFromBlacklistedBossesOrSpectersAndTheCapKillsTheOldest()
        {
            // specterMax is a shared static; it is saved here and restored in the outer finally.
            int max = HexcasterStaticValues.specterMax;
            Player.Do("run");
            for (int i = 0; i < 4; i++) Player.Do($"spawn LemurianBody {i * 3} 0 30");
            for (int i = 1; i <= 4; i++) Program.Monster(i.ToString()).AddTimedBuff(HexcasterBuffs.hexDebuff, 10f);
            // Only living specter-buffed bodies count, so one that died but still exists is not
            // seen.
            CharacterBody[] Specters() => CharacterBody.readOnlyInstancesList.Where(b => b.healthComponent.alive && b.HasBuff(HexcasterBuffs.specterBuff)).ToArray();
            try
            {
                // With a cap of one, each new specter replaces the last.
                HexcasterStaticValues.specterMax = 1;
                // Lemurians are blacklisted for kill 1 only; the inner finally removes the entry
                // before the next kills.
                PatronController.specterBlacklist.Add("LemurianBody");
                try { Player.Do("kill 1"); }
                finally { PatronController.specterBlacklist.Remove("LemurianBody"); }
                Assert.Empty(Specters());

                // Marked as a champion, monster 2 raises no specter.
                Program.Monster("2").isChampion = true;
                Player.Do("kill 2");
                Assert.Empty(Specters());

                Player.Do("kill 3");
                CharacterBody first = Assert.Single(Specters());
                // Kill 4 raises a second specter, and the cap removes the first, so exactly one is
                // left and it is a different one.
                Player.Do("kill 4", "wait 0.1");
                CharacterBody second = Assert.Single(Specters());
                Assert.NotSame(first, second);

                // a hexed specter that dies rises no more
                second.AddTimedBuff(HexcasterBuffs.hexDebuff, 10f);
                // Killed by the player while hexed, the specter leaves no new specter behind.
                second.healthComponent.Suicide(Program.Player().gameObject, Program.Player().gameObject);
                Player.Do("wait 0.1");
                Assert.Empty(Specters());
            }
            finally { HexcasterStaticValues.specterMax = max; }
        }
    }
}
