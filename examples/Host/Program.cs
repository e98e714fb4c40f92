// The example host: plays the part of BepInEx and the game on the stand-in. It loads the plugins
// from BepInEx/plugins under the game folder (the first argument, else the host's own folder),
// then reads the player's inputs, one a line, from stdin.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Console = System.Console;

public static class Program
{
    public static int Main(string[] args)
    {
        Paths.SetGameRoot(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
        Chainloader.Start();
        ContentManager.LoadContent();
        StandInLoop.Run(StandInLoop.FrameTime);
        foreach (SurvivorDef survivor in SurvivorCatalog.allSurvivorDefs) PrintSurvivor(survivor);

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

    // The survivor's entry as the character select shows it: name, subtitle, each slot's skills.
    private static void PrintSurvivor(SurvivorDef survivor)
    {
        CharacterBody body = survivor.bodyPrefab.GetComponent<CharacterBody>();
        Console.WriteLine($"== {Language.GetString(survivor.displayNameToken)}: {Language.GetString(body.subtitleNameToken)}");
        SkillLocator skills = survivor.bodyPrefab.GetComponent<SkillLocator>();
        if (skills.passiveSkill.enabled)
            Console.WriteLine($"   [Passive] {Language.GetString(skills.passiveSkill.skillNameToken)}: {Language.GetString(skills.passiveSkill.skillDescriptionToken)}");
        foreach (GenericSkill slot in survivor.bodyPrefab.GetComponents<GenericSkill>())
        {
            if (slot.hideInCharacterSelect) continue;
            Console.WriteLine($"   [{SlotName(skills, slot)}]");
            foreach (SkillFamily.Variant variant in slot.skillFamily.variants)
                Console.WriteLine($"     {variant.skillDef.skillName}: {Language.GetString(variant.skillDef.skillNameToken)} - {Language.GetString(variant.skillDef.skillDescriptionToken)}");
        }
    }

    private static string SlotName(SkillLocator skills, GenericSkill slot)
    {
        SkillSlot kind = skills.FindSkillSlot(slot);
        return kind == SkillSlot.None ? slot.skillName : kind.ToString();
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
