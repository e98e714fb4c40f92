/*
 * Checks when the Patron speaks in text mode by diffing PatronWhispers.linesSaid around each batch
 * of host commands, and which ally lines PatronAllyLines picks for a given body. Whispers are
 * spaced by HexcasterStaticValues.whisperMinGap. The moment-by-moment test zeroes that static and
 * restores it, while WhispersKeepTheMinimumGap relies on it.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HexcasterMod.Survivors.Hexcaster;
using HexcasterMod.Survivors.Hexcaster.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace HexcasterMod.Tests
{
    [Collection("game")]
    public class WhisperTests
    {
        // the line ids whispered while the inputs ran
        private static string[] Said(params string[] inputs)
        {
            // linesSaid only grows here, so anything past the count taken before the inputs was
            // said during them.
            int before = PatronWhispers.linesSaid.Count;
            Player.Do(inputs);
            return PatronWhispers.linesSaid.Skip(before).ToArray();
        }

        private static void AssertSaid(string group, int lines, string[] said)
        {
            string id = Assert.Single(said);
            // An id is a group name plus a two-digit index; teleporter_03 matches group teleporter
            // with index 3, which must lie between 1 and the group's line count.
            Match match = Regex.Match(id, "^" + group + "_(\\d\\d)$");
            Assert.True(match.Success, id);
            Assert.InRange(int.Parse(match.Groups[1].Value), 1, lines);
        }

        [Fact]
        public void ThePatronWhispersAtItsMoments()
        {
            float gap = HexcasterStaticValues.whisperMinGap;
            HexcasterStaticValues.whisperMinGap = 0f;
            try
            {
                Player.Do("pick PatronVoice HexcasterPatronVoiceText", "run");
                // The chat count before the whisper is the index its message lands at.
                int chat = Chat.log.Count;
                AssertSaid("teleporter", 4, Said("teleporter"));
                Assert.Contains("The Patron whispers: ", Chat.log[chat]);
                AssertSaid("ally_commando", 3, Said("spawn CommandoBody 3 0 0 ally", "wait 2.1"));
                // Forty-five seconds of quiet in the stage brings a stage line.
                AssertSaid("stage", 8, Said("wait 45"));
                AssertSaid("dying", 5, Said("spawn LemurianBody 0 0 30", "wait 21", "attack 2 90"));

                // Adding 100 favor brings the arrival line at once and a leave line within thirty
                // seconds.
                Program.Player().GetComponent<PatronController>().AddFavor(100f);
                AssertSaid("arrive", 5, Said("wait 0.1"));
                AssertSaid("leave", 5, Said("wait 30"));

                AssertSaid("moon", 4, Said("stage moon2"));
                // Meeting Mithrix gives one specific line rather than a random one from a group.
                Assert.Equal(new[] { "mithrix_02" }, Said("spawn BrotherBody 0 0 30", "wait 1.1"));
                // his end as a client playing him sees it, where the server's death event never comes
                NetworkServer.active = false;
                try { AssertSaid("mithrix_beaten", 2, Said("kill 1", "spawn BrotherHurtBody 5 0 30", "kill 2", "wait 1.1")); }
                finally { NetworkServer.active = true; }
            }
            finally { HexcasterStaticValues.whisperMinGap = gap; }
        }

        [Fact]
        public void WhispersKeepTheMinimumGap()
        {
            Player.Do("pick PatronVoice HexcasterPatronVoiceText", "run");
            AssertSaid("moon", 4, Said("stage moon2"));
            // Right after the moon line, the gap silences the teleporter.
            Assert.Empty(Said("teleporter", "wait 1"));
            Player.Do("wait " + HexcasterStaticValues.whisperMinGap);
            // Once the gap has passed, the same moment speaks.
            AssertSaid("teleporter", 4, Said("teleporter", "wait 0.1"));
        }

        [Fact]
        public void OffSaysNothing()
        {
            int chat = Chat.log.Count;
            Assert.Empty(Said("pick PatronVoice HexcasterPatronVoiceOff", "run", "teleporter", "stage moon2", "wait 50"));
            Assert.Equal(chat, Chat.log.Count);
            // Text mode is put back because the loadout choice carries over into later tests in
            // the shared game.
            Player.Do("pick PatronVoice HexcasterPatronVoiceText");
        }

        // the ally groups: a survivor's name token picks its lines, a mod's prefix is skipped,
        // another Hexcaster is his own group and anyone else gets the named lines
        [Theory]
        [InlineData("COMMANDO_BODY_NAME", false, "commando")]
        [InlineData("BANDIT2_BODY_NAME", false, "bandit")]
        [InlineData("SOMEMOD_SEEKER_BODY_NAME", false, "seeker")]
        [InlineData("LEMURIAN_BODY_NAME", false, "other")]
        [InlineData(null, false, "other")]
        [InlineData("COMMANDO_BODY_NAME", true, "hexcaster")]
        public void AllyGroups(string token, bool hexcaster, string key)
        {
            var ally = new GameObject("Ally").AddComponent<CharacterBody>();
            ally.baseNameToken = token;
            // The body index alone decides whether the ally counts as another Hexcaster, whatever
            // its name token says.
            ally.bodyIndex = BodyCatalog.FindBodyIndex(hexcaster ? "HexcasterBody" : "CommandoBody");
            Assert.Equal(key, PatronAllyLines.KeyOf(ally, (int)BodyCatalog.FindBodyIndex("HexcasterBody")));
            // Every key KeyOf returns here must have lines to say.
            Assert.NotEmpty(PatronAllyLines.lines[key]);
            // The body is destroyed so it does not linger in the shared game.
            Object.Destroy(ally.gameObject);
        }
    }
}
