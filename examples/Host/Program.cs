// The example host: plays the part of BepInEx and the game on the stand-in. It loads the plugins
// from BepInEx/plugins under the game folder (the first argument, else the host's own folder),
// then reads the player's inputs, one a line, from stdin, and prints the living bodies after each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Console = System.Console;

public static class Program
{
    // the mod's survivor: the game's own come first in the catalog
    private static SurvivorDef survivor;
    /// <summary>
    /// The masters made by "spawn", in the order they were made. A monster's number in the inputs
    /// and in the printed bodies is its 1-based position here. The list is emptied by "run" and
    /// "stage", and it can keep entries whose objects were destroyed.
    /// </summary>
    private static readonly List<CharacterMaster> spawned = new List<CharacterMaster>();

    public static int Main(string[] args)
    {
        // Load has to finish before any input, because Do reads survivor, which Load sets.
        bool selfTest = Load(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
        string line;
        while (!StandInLoop.quitRequested && (line = Console.ReadLine()) != null) Input(line);
        // the self-test plays on by itself until it quits the game
        if (selfTest) StandInLoop.Run(float.PositiveInfinity);
        // The exit code is 0 even when inputs failed; failures show only as "?" lines.
        return 0;
    }

    // What BepInEx and the game do at start: the plugins, the content, the title screen. True when
    // the mod's self-test flag was there.
    public static bool Load(string gameRoot)
    {
        // With the invariant culture, float.Parse on inputs and the printed numbers both use "."
        // for decimals, whatever the machine's locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // The flag check below reads Paths.ConfigPath, so the game root has to be set before it.
        Paths.SetGameRoot(gameRoot);
        // the system's winmm, which the game finds on Windows: here the stand-in beside the host
        System.Runtime.Loader.AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
            name == "winmm.dll" ? System.Runtime.InteropServices.NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, name)) : IntPtr.Zero;
        // the mod deletes its self-test flag when it reads it
        bool selfTest = File.Exists(Path.Combine(Paths.ConfigPath, "hexcaster_autotest.flag"));
        // The plugins start only after the flag was checked; the other way round, the mod could
        // already have deleted it.
        Chainloader.Start();
        ContentManager.LoadContent();
        RoR2Application.Boot();
        StandInLoop.Run(StandInLoop.FrameTime);
        // Every survivor is printed. When the loop ends, survivor holds the catalog's last entry,
        // which is the one pick, run and override use.
        foreach (SurvivorDef s in SurvivorCatalog.allSurvivorDefs) PrintSurvivor(survivor = s);
        return selfTest;
    }

    // One input of the player's, then the living bodies
    public static void Input(string line)
    {
        // Runs of spaces count as one separator and leading or trailing spaces are dropped, but
        // tabs are not separators.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with # are skipped with no echo and no body listing.
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        Console.WriteLine("> " + line.Trim());
        // A missing word raises IndexOutOfRangeException, a bad number FormatException, and an
        // unknown name or enum ArgumentException. Only these are reported as "?"; any other
        // exception ends the program.
        try { Do(words); }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
        {
            Console.WriteLine("? " + e.Message);
        }
        // The bodies are printed even after a failed input.
        PrintBodies();
    }

    // The survivor's entry as the character select shows it: name, subtitle, each slot's skills.
    private static void PrintSurvivor(SurvivorDef survivor)
    {
        CharacterBody body = survivor.bodyPrefab.GetComponent<CharacterBody>();
        Console.WriteLine($"== {Language.GetString(survivor.displayNameToken)}: {Language.GetString(body.subtitleNameToken)}");
        SkillLocator skills = survivor.bodyPrefab.GetComponent<SkillLocator>();
        // The passive is printed only when it is enabled.
        if (skills.passiveSkill.enabled)
            Console.WriteLine($"   [Passive] {Language.GetString(skills.passiveSkill.skillNameToken)}: {Language.GetString(skills.passiveSkill.skillDescriptionToken)}");
        foreach (GenericSkill slot in survivor.bodyPrefab.GetComponents<GenericSkill>())
        {
            // Slots hidden in character select are left out here, but Slot can still find them by
            // name.
            if (slot.hideInCharacterSelect) continue;
            Console.WriteLine($"   [{SlotName(skills, slot)}]");
            // Variants are listed in family order, and that position is the variant index that
            // pick stores.
            foreach (SkillFamily.Variant variant in slot.skillFamily.variants)
                Console.WriteLine($"     {variant.skillDef.skillName}: {Language.GetString(variant.skillDef.skillNameToken)} - {Language.GetString(variant.skillDef.skillDescriptionToken)}");
        }
    }

    private static string SlotName(SkillLocator skills, GenericSkill slot)
    {
        SkillSlot kind = skills.FindSkillSlot(slot);
        // A slot that the locator maps shows its SkillSlot name, such as "Primary"; any other slot
        // shows its own skillName. Slot matches on this same text.
        return kind == SkillSlot.None ? slot.skillName : kind.ToString();
    }

    // A slot of a body by the name the character select shows
    private static GenericSkill Slot(GameObject body, string name) =>
        body.GetComponents<GenericSkill>().FirstOrDefault(s => Is(SlotName(body.GetComponent<SkillLocator>(), s), name)) ?? throw new ArgumentException("no slot " + name);

    /// <summary>
    /// An ordinal, case-insensitive comparison, so "primary" finds the slot shown as "Primary".
    /// </summary>
    private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads three floats starting at index at; with fewer words this throws
    /// IndexOutOfRangeException, which Input reports.
    /// </summary>
    private static Vector3 Point(string[] words, int at) => new Vector3(float.Parse(words[at]), float.Parse(words[at + 1]), float.Parse(words[at + 2]));

    // The local user in the lobby (hosted when needed, or always), the mod's survivor picked
    private static NetworkUser User(bool lobby)
    {
        // With lobby true, a lobby is hosted whenever no PreGameController exists. With false, one
        // is hosted only when the local user has no network user yet. So repeated picks reuse the
        // same lobby.
        if (lobby ? !PreGameController.instance : !LocalUserManager.GetFirstLocalUser().currentNetworkUser)
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"");
        NetworkUser user = LocalUserManager.GetFirstLocalUser().currentNetworkUser;
        // The body preference is set on every call, so the lobby always has the mod's survivor
        // selected.
        user.CallCmdSetBodyPreference(BodyCatalog.FindBodyIndex(survivor.bodyPrefab));
        return user;
    }

    /// <summary>
    /// Both a missing network user and a missing body end in ArgumentException, which Input
    /// reports.
    /// </summary>
    public static CharacterBody Player() => LocalUserManager.GetFirstLocalUser().currentNetworkUser?.GetCurrentBody() ?? throw new ArgumentException("no player body: run first");

    /// <summary>
    /// n is 1-based. "0", a number past the end, or a master whose body is gone all give
    /// ArgumentException; a word that is not a number gives FormatException.
    /// </summary>
    public static CharacterBody Monster(string n) => spawned.ElementAtOrDefault(int.Parse(n) - 1)?.GetBody() ?? throw new ArgumentException("no monster " + n);

    private static void Do(string[] words)
    {
        // Command words match case-sensitively, so "Run" falls through to the default case.
        switch (words[0])
        {
            case "pick":
            {
                GenericSkill slot = Slot(survivor.bodyPrefab, words[1]);
                // Every word after the slot name is joined back together, so skill names
                // containing spaces can be given.
                string name = string.Join(" ", words.Skip(2));
                // A variant matches by its internal skillName, by its name token, or by the
                // translated name.
                int variant = Array.FindIndex(slot.skillFamily.variants, v => Is(v.skillDef.skillName, name) || Is(v.skillDef.skillNameToken, name) || Is(Language.GetString(v.skillDef.skillNameToken), name));
                if (variant < 0) throw new ArgumentException($"no skill {name} in {words[1]}");
                // The loadout slot index is the slot's position among the prefab's GenericSkill
                // components, and the variant index is its position in the family.
                User(false).loadout.SetSkillVariant(BodyCatalog.FindBodyIndex(survivor.bodyPrefab), Array.IndexOf(survivor.bodyPrefab.GetComponents<GenericSkill>(), slot), (uint)variant);
                Console.WriteLine($"  {words[1]}: {slot.skillFamily.variants[variant].skillDef.skillName}");
                break;
            }
            case "run":
            {
                NetworkUser user = User(true);
                // The difficulty name is parsed case-insensitively from DifficultyIndex; an
                // unknown name throws ArgumentException.
                if (words.Length > 1) PreGameController.instance.selectedDifficulty = Enum.Parse<DifficultyIndex>(words[1], true);
                RoR2.Console.instance.SubmitCmd(user, "pregame_start_run");
                // Masters from an earlier run are forgotten, so monster numbering starts again at
                // 1.
                spawned.Clear();
                Console.WriteLine($"  run on {SceneCatalog.mostRecentSceneDef.cachedName}, {Run.instance.selectedDifficulty} (coefficient {DifficultyCatalog.GetDifficultyDef(Run.instance.selectedDifficulty).scalingValue})");
                break;
            }
            case "spawn":
            {
                // The name is looked up as a body, then its AI master; if no master prefab is
                // found, it throws.
                GameObject master = MasterCatalog.GetMasterPrefab(MasterCatalog.FindAiMasterIndexForBody(BodyCatalog.FindBodyIndex(words[1]))) ?? throw new ArgumentException("no master for " + words[1]);
                spawned.Add(new MasterSummon
                {
                    masterPrefab = master,
                    position = Point(words, 2),
                    rotation = Quaternion.identity,
                    teamIndexOverride = words.Length > 5 && words[5] == "ally" ? TeamIndex.Player : TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                }.Perform());
                break;
            }
            case "aim":
            {
                CharacterBody player = Player();
                // The aim points from the body's aim origin toward the given point. Aiming at the
                // origin itself gives a zero vector.
                player.inputBank.aimDirection = (Point(words, 1) - player.inputBank.aimOrigin).normalized;
                // The body is turned to face along the new aim.
                player.characterDirection.forward = player.inputBank.aimDirection;
                break;
            }
            case "press":
            {
                int button = (int)Enum.Parse<SkillSlot>(words[1], true);
                PlayerCharacterMasterController controller = Player().master.GetComponent<PlayerCharacterMasterController>();
                // The button stays held for the given number of seconds, or one frame when none is
                // given, and is then released.
                controller.skillButtons[button] = true;
                StandInLoop.Run(words.Length > 2 ? float.Parse(words[2]) : StandInLoop.FrameTime);
                controller.skillButtons[button] = false;
                break;
            }
            case "override":
            {
                // The skill is found by internal skillName across the whole catalog, then set on
                // the player's slot as a Replacement override with survivor as its source.
                SkillDef skill = SkillCatalog.allSkillDefs.FirstOrDefault(s => Is(s.skillName, words[2])) ?? throw new ArgumentException("no skill " + words[2]);
                Slot(Player().gameObject, words[1]).SetSkillOverride(survivor, skill, GenericSkill.SkillOverridePriority.Replacement);
                break;
            }
            case "wait":
                StandInLoop.Run(float.Parse(words[1]));
                break;
            case "attack":
            {
                CharacterBody monster = Monster(words[1]), player = Player();
                // The hit is credited to the monster and lands at the player's core position.
                player.healthComponent.TakeDamage(new DamageInfo { damage = float.Parse(words[2]), attacker = monster.gameObject, inflictor = monster.gameObject, position = player.corePosition });
                break;
            }
            case "kill":
                // The player is passed as the killer.
                Monster(words[1]).healthComponent.Suicide(Player().gameObject, Player().gameObject);
                break;
            case "give":
            {
                ItemIndex item = ItemCatalog.FindItemIndex(words[1]);
                if (item == ItemIndex.None) throw new ArgumentException("no item " + words[1]);
                // The item count defaults to 1.
                Player().inventory.GiveItem(item, words.Length > 2 ? int.Parse(words[2]) : 1);
                break;
            }
            case "teleporter":
                TeleporterInteraction.instance.BeginCharging();
                break;
            case "stage":
                if (!Run.instance) throw new ArgumentException("no run");
                Run.instance.AdvanceStage(words[1]);
                // The monsters of the stage being left are forgotten, so numbering restarts.
                spawned.Clear();
                break;
            case "win":
                if (!Run.instance) throw new ArgumentException("no run");
                // A new ending with isWin set ends the run as a win.
                GameEndingDef ending = ScriptableObject.CreateInstance<GameEndingDef>();
                ending.isWin = true;
                Run.instance.BeginGameOver(ending);
                break;
            default:
                Console.WriteLine("? unknown input: " + words[0]);
                break;
        }
        // Every input except wait advances one frame, so its effects are already visible in the
        // printed bodies; wait has already run its own frames.
        if (words[0] != "wait") StandInLoop.Frame();
    }

    // Each living body: name, team, health, barrier, position, buffs with stacks and timers
    private static void PrintBodies()
    {
        foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
        {
            HealthComponent health = body.healthComponent;
            // Bodies without a health component, or dead, are left out.
            if (!health || !health.alive) continue;
            // n is the body's 1-based monster number, or 0 when no spawned master owns it;
            // destroyed masters are skipped by the check on m.
            int n = spawned.FindIndex(m => m && m.GetBody() == body) + 1;
            var buffs = new List<string>();
            // Buff indices are read upward from 0 until the catalog returns no def for an index.
            for (BuffIndex i = 0; BuffCatalog.GetBuffDef(i); i++)
            {
                if (!body.HasBuff(i)) continue;
                // One timer is printed for each timed entry of the buff, for example " 3.2s 1.0s"
                // for two entries.
                string timers = string.Concat(body.timedBuffs.Where(t => t.buffIndex == i).Select(t => $" {t.timer:0.0}s"));
                buffs.Add($"{BuffCatalog.GetBuffDef(i).name} x{body.GetBuffCount(i)}{timers}");
            }
            Vector3 p = body.transform.position;
            // "(Clone)" is removed from the name, and the "#n" prefix appears only for spawned
            // monsters.
            Console.WriteLine($"  {(n > 0 ? "#" + n + " " : "")}{body.name.Replace("(Clone)", "")} {body.teamComponent.teamIndex} {health.health:0.#}/{health.fullHealth:0.#} barrier {health.barrier:0.#} at ({p.x:0.##}, {p.y:0.##}, {p.z:0.##})"
                + (buffs.Count > 0 ? " [" + string.Join(", ", buffs) + "]" : ""));
        }
    }
}
