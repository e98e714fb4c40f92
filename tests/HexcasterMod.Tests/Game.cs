using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace HexcasterMod.Tests
{
    // A game folder of its own with the installed plugins, as BepInEx lays it out.
    public static class GameFolder
    {
        public static string Make()
        {
            string root = Path.Combine(Path.GetTempPath(), "hexcaster-tests", Guid.NewGuid().ToString("N"));
            string from = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(root, "BepInEx", "plugins", Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            return root;
        }

        public static string ConfigFile(string root) => Path.Combine(root, "BepInEx", "config", HexcasterPlugin.MODUID + ".cfg");

        // Runs the example host on the folder with the given inputs and returns what it printed.
        public static string RunHost(string root, string inputs)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" \"{root}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process host = Process.Start(start);
            host.StandardInput.Write(inputs);
            host.StandardInput.Close();
            var error = host.StandardError.ReadToEndAsync();
            string output = host.StandardOutput.ReadToEnd();
            if (!host.WaitForExit(120000)) host.Kill();
            return output + error.Result;
        }
    }

    // The plugin loaded once in this process, as BepInEx loads it into the game.
    public sealed class LoadedGame
    {
        public string Root { get; } = GameFolder.Make();
        public string Log { get; }

        public LoadedGame()
        {
            // the test assembly's own reference to the mod is the assembly the chainloader finds
            _ = typeof(HexcasterPlugin).Assembly;
            var log = new System.Text.StringBuilder();
            BepInEx.Logging.ManualLogSource.Logged += (level, line) => { lock (log) log.AppendLine(line); };
            Program.Load(Root);
            Log = log.ToString();
            // no chance crits: the tests count his damage and the kills it makes
            HexcasterMod.Survivors.Hexcaster.HexcasterSurvivor.instance.bodyPrefab.GetComponent<RoR2.CharacterBody>().baseCrit = 0f;
        }
    }

    // The host's inputs, as the player types them; returns what it printed.
    public static class Player
    {
        public static string Do(params string[] inputs)
        {
            var printed = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(printed);
            try { foreach (string input in inputs) Program.Input(input); }
            finally { Console.SetOut(console); }
            return printed.ToString();
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<LoadedGame> { }
}
