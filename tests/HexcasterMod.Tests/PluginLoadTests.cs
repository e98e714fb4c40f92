using System.IO;
using BepInEx.Bootstrap;
using Xunit;

namespace HexcasterMod.Tests
{
    [Collection("game")]
    public class PluginLoadTests
    {
        private readonly LoadedGame game;
        public PluginLoadTests(LoadedGame game) { this.game = game; }

        [Fact]
        public void ChainloaderLoadsThePluginWithItsConfigAndLog()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey(HexcasterPlugin.MODUID));
            Assert.Same(HexcasterPlugin.instance, Chainloader.PluginInfos[HexcasterPlugin.MODUID].Instance);
            Assert.True(File.Exists(GameFolder.ConfigFile(game.Root)));
            Assert.Contains("[Hexcaster] loading Hexcaster", game.Log);
        }
    }
}
