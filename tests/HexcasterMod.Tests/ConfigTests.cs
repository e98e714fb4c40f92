/*
 * Checks that the mod's config file is read again at each host start. The first run writes the
 * file. A rewritten Sweep damage entry then changes the printed tooltip on the next run. Lowering
 * the stored balance version makes the host reset that rebalanced entry to its default and raise
 * the version.
 */
using System.IO;
using Xunit;

namespace HexcasterMod.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Replaces the value on every line that starts with the key and " = ". Lines that don't
        /// match are left alone. The file must already exist, which is why the host runs once
        /// before the first edit.
        /// </summary>
        private static void Set(string file, string key, string value)
        {
            string[] lines = File.ReadAllLines(file);
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].StartsWith(key + " = ")) lines[i] = key + " = " + value;
            File.WriteAllLines(file, lines);
        }

        [Fact]
        public void AnEditTakesEffectAtTheNextStartAndAStaleEntryIsReset()
        {
            string root = GameFolder.Make();
            string cfg = GameFolder.ConfigFile(root);
            Assert.Contains("440% damage</style> that", GameFolder.RunHost(root, ""));

            // The default 4.4 prints as 440%, so 5 should print as 500%.
            Set(cfg, "Sweep damage", "5");
            Assert.Contains("500% damage</style> that", GameFolder.RunHost(root, ""));

            // a file from before balance patch 11 loses the edit of an entry rebalanced in 11
            Set(cfg, "Balance version", "10");
            // Dropping the version below 11 makes the host restore 4.4 and write the current
            // version back.
            Assert.Contains("440% damage</style> that", GameFolder.RunHost(root, ""));
            Assert.Contains("Sweep damage = 4.4", File.ReadAllText(cfg));
            Assert.Contains("Balance version = 13", File.ReadAllText(cfg));
        }
    }
}
