using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace HexcasterMod.Tests
{
    public class SelfTestTests
    {
        private static readonly byte[] pngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // The flag's text picks the checks: the whole sequence ends with his death, "looks" only
        // frames him (armour, items) and never fights.
        [Theory]
        [InlineData("", "death_1.5s.png", true)]
        [InlineData("looks", "items4_torso.png", false)]
        public void FlagRunsTheSelfTestWhichWritesItsResultAndShotsAndQuits(string mode, string lastShot, bool fights)
        {
            string root = GameFolder.Make();
            string flag = Path.Combine(root, "BepInEx", "config", "hexcaster_autotest.flag");
            File.WriteAllText(flag, mode);
            var clock = Stopwatch.StartNew();
            string printed = GameFolder.RunHost(root, "");
            // quits by itself rather than being killed by RunHost after two minutes
            Assert.True(clock.Elapsed.TotalSeconds < 110, printed);

            string[] failed = printed.Split('\n').Where(line => line.Contains("[AutoTest] FAIL")).ToArray();
            Assert.True(failed.Length == 0, string.Join("\n", failed));
            string dir = Directory.GetDirectories(Path.Combine(root, "BepInEx", "HexcasterAutotest")).Single();
            Assert.Matches(@"^[1-9]\d* passed, 0 failed", File.ReadAllText(Path.Combine(dir, "result.txt")));
            Assert.True(File.Exists(Path.Combine(dir, lastShot)), printed);
            Assert.Equal(fights, File.Exists(Path.Combine(dir, "hexblade.png")));
            Assert.All(Directory.GetFiles(dir, "*.png"), shot => Assert.Equal(pngSignature, File.ReadAllBytes(shot).Take(8)));
            Assert.False(File.Exists(flag));
        }
    }
}
