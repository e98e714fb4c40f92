// The example host: plays the part of BepInEx and the game on the stand-in. It loads the plugins
// from BepInEx/plugins under the game folder (the first argument, else the host's own folder),
// then reads the player's inputs, one a line, from stdin.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        Paths.SetGameRoot(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
        Chainloader.Start();
        StandInLoop.Run(StandInLoop.FrameTime);

        string line;
        while (!StandInLoop.quitRequested && (line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            try { Run(words); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine("? " + e.Message);
            }
        }
        return 0;
    }

    private static void Run(string[] words)
    {
        switch (words[0])
        {
            case "wait":
                StandInLoop.Run(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
                break;
            default:
                Console.WriteLine("? unknown input: " + words[0]);
                break;
        }
    }
}
