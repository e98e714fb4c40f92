/*
 * Checks the special skill with and without the AncientScepter plugin. With it, a separate host
 * runs on a fresh game folder that has the plugin copied in. Without it, the same script runs in
 * the shared in-process game.
 */
using System;
using System.IO;
using System.Linq;
using HexcasterMod.Survivors.Hexcaster;
using Xunit;

namespace HexcasterMod.Tests
{
    [Collection("game")]
    public class ScepterTests
    {
        // a monster 25m away: beyond the curse's 20m burst, within the Dominion's 30m
        private const string Cast = "run\nspawn CommandoBody 0 0 25\ngive ITEM_ANCIENT_SCEPTER\npress Special\nwait 0.5\n";

        [Fact]
        public void WithTheScepterInstalledAndHeldTheSpecialBecomesHexbladesDominion()
        {
            string root = GameFolder.Make();
            string scepter = Path.Combine(root, "BepInEx", "plugins", "AncientScepter");
            Directory.CreateDirectory(scepter);
            // The plugin's DLL is taken from the test output folder, so the test project must ship
            // it there.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "AncientScepter.dll"), Path.Combine(scepter, "AncientScepter.dll"));

            string[] printed = GameFolder.RunHost(root, Cast).Split('\n');
            Assert.Contains(printed, l => l.Contains("Ancient Scepter: The Patron's Dominion registered"));
            // Only lines printed after the wait are kept, so the state checked is the one after
            // the cast has resolved.
            string[] after = printed.SkipWhile(l => !l.StartsWith("> wait 0.5")).ToArray();
            // The monster stands at 25m, so only the Dominion's wider reach can have hexed it.
            Assert.Contains(after, l => l.Contains("#1 CommandoBody") && l.Contains("HexcasterHex x1"));
            Assert.Contains(after, l => l.Contains("HexcasterBody") && l.Contains("HexcasterCursebrand x1 9."));
        }

        [Fact]
        public void WithoutTheScepterTheSpecialStaysHexbladesCurse()
        {
            string printed = Player.Do(Cast.Split('\n'));
            Assert.Contains("? no item ITEM_ANCIENT_SCEPTER", printed);
            Assert.Equal("HexcasterHexbladesCurse", Program.Player().skillLocator.special.skillDef.skillName);
            // At 25m the monster is beyond the curse's burst, yet the cast still brands him.
            Assert.False(Program.Monster("1").HasBuff(HexcasterBuffs.hexDebuff));
            Assert.True(Program.Player().HasBuff(HexcasterBuffs.cursebrandBuff));
        }
    }
}
