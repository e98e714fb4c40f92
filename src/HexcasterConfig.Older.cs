/*
 * Binds each tunable value of the survivor to the BepInEx config and writes the result back into
 * HexcasterStaticValues, using each field's current value as the entry's default. Init first reads
 * a stored balance version. If that version is below BalanceVersion, it sets the rebalance flag
 * and saves the new version, and during that run Bind resets the entries marked rebalanced to
 * their defaults. Because Bind reads the flag, the version check must come before any Bind call.
 * Values are read once, so consumers see whatever the file held when Init ran.
 */
using BepInEx.Configuration;
using HexcasterMod.Modules;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterConfig
    {
        // bumped whenever the default tuning changes, so entries marked as rebalanced
        // are reset to the new defaults once on an existing config file
        private const int BalanceVersion = 2;
        /// <summary>
        /// True only for a launch whose stored version was below BalanceVersion; Bind reads it to
        /// decide whether to reset.
        /// </summary>
        private static bool rebalance;

        public static void Init()
        {
            // A missing entry starts at 0, so a brand-new file also counts as a patch run. That is
            // harmless, because its entries already equal the defaults Bind would reset them to.
            ConfigEntry<int> balanceEntry = Config.BindAndOptions(
                "0. Body",
                "Balance version",
                0,
                "Used by the mod to apply balance patches to this file once. Leave it alone.",
                false);

            // For example, a file holding 1 gives 1 < 2, so the patch runs and 2 is saved; on the
            // next launch 2 < 2 is false and nothing is reset again.
            rebalance = balanceEntry.Value < BalanceVersion;

            if (rebalance)
            {
                Log.Info($"[Hexcaster] applying balance patch {BalanceVersion} to the config");
                // The new version is written before the other entries are bound, and the resets
                // themselves happen afterwards inside Bind.
                balanceEntry.Value = BalanceVersion;
            }

            // Each default is the field's value before this line, so the initial values in
            // HexcasterStaticValues act as the defaults. When no max is given, Bind limits the
            // range to 0 to 50.
            HexcasterStaticValues.moveSpeed = Bind("0. Body", "Move speed", HexcasterStaticValues.moveSpeed, "Base movement speed. Most survivors use 7.");

            // The trailing 3f replaces the 50 cap, so this entry accepts values from 0 to 3.
            HexcasterStaticValues.runAnimationSpeed = Bind("0. Body", "Run animation speed", HexcasterStaticValues.runAnimationSpeed, "How fast the run and sprint animations play. 1 = normal, lower = slower, longer-looking strides. Doesn't change how fast he moves.", 3f);

            // This entry is bound directly rather than through Bind, so it gets no numeric range
            // and a balance patch never resets it.
            HexcasterStaticValues.lobbyPortal = Config.BindAndOptions(
                "0. Body",
                "Lobby portal",
                HexcasterStaticValues.lobbyPortal,
                "Which of the game's portals the character-select intro uses (recoloured green): Artifact, Void, Shop, Celestial, Gold, Arena, DeepVoid, or Custom for the hand-built one.",
                false).Value;

            // the sword
            const string S = "1. Pact Rapier";
            // S here and R further down name the same section, so the hex-extend entry is listed
            // with these two.
            HexcasterStaticValues.rapierDamageCoefficient = Bind(S, "Thrust damage", HexcasterStaticValues.rapierDamageCoefficient, "Damage of the two thrusts. 1 = 100% damage.");
            HexcasterStaticValues.sweepDamageCoefficient = Bind(S, "Sweep damage", HexcasterStaticValues.sweepDamageCoefficient, "Damage of the big third slash, which Hexes everything it hits.");

            const string B = "2. Eldritch Blast";
            HexcasterStaticValues.eldritchBlastDamageCoefficient = Bind(B, "Damage", HexcasterStaticValues.eldritchBlastDamageCoefficient, "1 = 100% damage.");
            // The 300 cap bounds the speed that HexcasterAssets copies into the bolt prefab, which
            // together with its 3 s lifetime limits the bolt's reach.
            HexcasterStaticValues.eldritchBlastSpeed = Bind(B, "Speed", HexcasterStaticValues.eldritchBlastSpeed, "How fast the bolt flies, in metres per second.", 300f);

            const string M = "2b. Misty Step";
            HexcasterStaticValues.mistyStepDistance = Bind(M, "Distance", HexcasterStaticValues.mistyStepDistance, "Metres travelled per step (grows with movement speed).");
            HexcasterStaticValues.mistyStepCooldown = Bind(M, "Cooldown", HexcasterStaticValues.mistyStepCooldown, "Seconds to recharge each of the 2 charges.");

            const string H = "3. Hex";
            // Entries passed rebalanced: true are overwritten with their defaults in a patch run
            // if the file holds anything else.
            HexcasterStaticValues.hexDuration = Bind(H, "Duration", HexcasterStaticValues.hexDuration, "Seconds a Hex lasts.", rebalanced: true);
            HexcasterStaticValues.hexDamageBonus = Bind(H, "Damage bonus", HexcasterStaticValues.hexDamageBonus, "Extra damage hexed enemies take from you. 0.15 = +15%.");
            HexcasterStaticValues.hexKillHealFraction = Bind(H, "Heal on kill", HexcasterStaticValues.hexKillHealFraction, "Fraction of max health healed when a hexed enemy dies. 0.03 = 3%.", rebalanced: true);
            HexcasterStaticValues.hexSpreadRange = Bind(H, "Spread range", HexcasterStaticValues.hexSpreadRange, "How far (metres) a Hex jumps when its target dies.", rebalanced: true);

            const string C = "4. Hexblade Curse";
            // A fifth positional argument raises the upper bound, here allowing a cooldown of up
            // to 120 s instead of 50.
            HexcasterStaticValues.curseCooldown = Bind(C, "Cooldown", HexcasterStaticValues.curseCooldown, "Seconds before you can cast it again.", 120f);
            HexcasterStaticValues.curseRadius = Bind(C, "Radius", HexcasterStaticValues.curseRadius, "How far (metres) the curse-burst reaches.", 100f);
            HexcasterStaticValues.curseDamageCoefficient = Bind(C, "Damage", HexcasterStaticValues.curseDamageCoefficient, "Damage of the burst. 3 = 300% damage.");
            HexcasterStaticValues.curseBrandDuration = Bind(C, "Cursebrand duration", HexcasterStaticValues.curseBrandDuration, "Seconds afterwards in which every hit you land Hexes.");
            // Bind works in floats, so the count is bound as a float and truncated back to an int:
            // a stored 3.9 gives 3 spreads.
            HexcasterStaticValues.curseBrandSpreadCount = (int)Bind(C, "Cursebrand spread", HexcasterStaticValues.curseBrandSpreadCount, "While Cursebranded, how many enemies a Hex jumps to when its target dies.", 10f);
            HexcasterStaticValues.curseWitherDuration = Bind(C, "Wither duration", HexcasterStaticValues.curseWitherDuration, "Seconds after casting in which hexed enemies near you slowly lose health.", 60f);
            HexcasterStaticValues.curseWitherDamagePerSecond = Bind(C, "Wither damage per second", HexcasterStaticValues.curseWitherDamagePerSecond, "Damage each hexed enemy takes per second while withering. 0.6 = 60% damage per second.", 20f);
            HexcasterStaticValues.curseWitherRange = Bind(C, "Wither range", HexcasterStaticValues.curseWitherRange, "How far from you (metres) hexed enemies wither.", 200f);

            const string R = "1. Pact Rapier";
            HexcasterStaticValues.rapierHexExtend = Bind(R, "Hex extend per hit", HexcasterStaticValues.rapierHexExtend, "Seconds each rapier hit adds to a Hex (never past its full duration).");

            const string Sp = "5. Accursed Specters";
            HexcasterStaticValues.specterDuration = Bind(Sp, "Duration", HexcasterStaticValues.specterDuration, "Seconds a specter lasts.", 120f, rebalanced: true);
            // Like the spread count, this value goes through the int cast, which drops any
            // fraction; the cap of 50 allows up to 50 specters.
            HexcasterStaticValues.specterMax = (int)Bind(Sp, "Max specters", HexcasterStaticValues.specterMax, "How many can be out at once. The oldest fades when a new one rises.", 50f);
            // Both options apply here: values up to 5 are accepted, and a patch run puts a changed
            // strength back to its default.
            HexcasterStaticValues.specterStatFraction = Bind(Sp, "Strength", HexcasterStaticValues.specterStatFraction, "Fraction of the original enemy's health and damage. 0.5 = 50%.", 5f, rebalanced: true);
            // Like the portal, this boolean bypasses Bind, so it has no range and balance patches
            // leave it alone.
            HexcasterStaticValues.specterAllowBosses = Config.BindAndOptions(Sp, "Bosses rise too", HexcasterStaticValues.specterAllowBosses, "Whether hexed bosses rise as (weaker, shorter) specters.", restartRequired: true).Value;
            HexcasterStaticValues.specterBossDuration = Bind(Sp, "Boss duration", HexcasterStaticValues.specterBossDuration, "Seconds a boss specter lasts.", 120f);
            HexcasterStaticValues.specterBossStatFraction = Bind(Sp, "Boss strength", HexcasterStaticValues.specterBossStatFraction, "Fraction of a boss's health and damage.", 5f);

            const string Fv = "6. Patron Favor";
            // A cap of 100 lets any single Favor source be set as high as the full 100 the
            // description names.
            HexcasterStaticValues.favorPerPrimaryHit = Bind(Fv, "Per rapier hit", HexcasterStaticValues.favorPerPrimaryHit, "Favor (out of 100) per rapier hit on a hexed enemy.", 100f, rebalanced: true);
            HexcasterStaticValues.favorPerSecondaryHit = Bind(Fv, "Per Eldritch Blast hit", HexcasterStaticValues.favorPerSecondaryHit, "Favor per Eldritch Blast hit on a hexed enemy.", 100f);
            HexcasterStaticValues.favorPerSpecialHit = Bind(Fv, "Per Hexblade Curse hit", HexcasterStaticValues.favorPerSpecialHit, "Favor per Hexblade's Curse hit on an already-hexed enemy.", 100f);
            HexcasterStaticValues.favorPerKill = Bind(Fv, "Per hexed kill", HexcasterStaticValues.favorPerKill, "Favor when a hexed enemy dies.", 100f, rebalanced: true);
            HexcasterStaticValues.favorPerEliteKill = Bind(Fv, "Per hexed elite kill", HexcasterStaticValues.favorPerEliteKill, "Favor when a hexed elite dies (instead of the normal amount).", 100f, rebalanced: true);
            HexcasterStaticValues.favorPerBossKill = Bind(Fv, "Per hexed boss kill", HexcasterStaticValues.favorPerBossKill, "Favor when a hexed boss dies.", 100f, rebalanced: true);
            HexcasterStaticValues.favorDrainDelay = Bind(Fv, "Drain delay", HexcasterStaticValues.favorDrainDelay, "Seconds without gaining Favor before it starts draining.", 60f);
            // Drain rate is also marked, so a patch run reverts a customised rate together with
            // the other marked Favor values.
            HexcasterStaticValues.favorDrainRate = Bind(Fv, "Drain rate", HexcasterStaticValues.favorDrainRate, "Favor lost per second while draining.", 100f, rebalanced: true);

            const string Pat = "7. Patron";
            HexcasterStaticValues.patronDuration = Bind(Pat, "Duration", HexcasterStaticValues.patronDuration, "Seconds the Patron fights.", 120f);
            HexcasterStaticValues.patronDamageCoefficient = Bind(Pat, "Strike damage", HexcasterStaticValues.patronDamageCoefficient, "Damage of each Patron strike. 6 = 600% damage.");
            HexcasterStaticValues.patronStrikeInterval = Bind(Pat, "Strike interval", HexcasterStaticValues.patronStrikeInterval, "Seconds between strikes (shorter with attack speed).");
            HexcasterStaticValues.patronDurationPerSpecter = Bind(Pat, "Duration per specter", HexcasterStaticValues.patronDurationPerSpecter, "Extra seconds for each specter the Patron consumes on arrival.");
            HexcasterStaticValues.patronDamagePerSpecter = Bind(Pat, "Damage per specter", HexcasterStaticValues.patronDamagePerSpecter, "Extra damage for each specter consumed. 0.25 = +25%.");
            HexcasterStaticValues.patronTimePerKill = Bind(Pat, "Time per hexed kill", HexcasterStaticValues.patronTimePerKill, "Seconds the Patron stays longer for each hexed enemy that dies while it's out.", 10f);
            HexcasterStaticValues.patronTimePerEliteKill = Bind(Pat, "Time per hexed elite kill", HexcasterStaticValues.patronTimePerEliteKill, "Seconds added for a hexed elite.", 10f);
            HexcasterStaticValues.patronTimePerBossKill = Bind(Pat, "Time per hexed boss kill", HexcasterStaticValues.patronTimePerBossKill, "Seconds added for a hexed boss.", 30f);
            // Capped at 300 s, which bounds how far the kill bonuses above can push the remaining
            // time.
            HexcasterStaticValues.patronMaxDuration = Bind(Pat, "Max time left", HexcasterStaticValues.patronMaxDuration, "Kills can't push the Patron's remaining time past this.", 300f);
            // This value is truncated to an int like the other counts, so at most 10 extra bolts
            // can be configured.
            HexcasterStaticValues.patronExtraBlastBeams = (int)Bind(Pat, "Extra Eldritch Blast bolts", HexcasterStaticValues.patronExtraBlastBeams, "Extra bolts Eldritch Blast fires while the Patron is out.", 10f);
        }

        /// <summary>
        /// Binds a float entry bounded from 0 to max and returns its value. It first resets the
        /// entry to defaultValue when all three conditions hold: the entry is marked rebalanced,
        /// this launch is a patch run, and the stored value differs. For example, with rebalance
        /// true, a marked entry stored at 8 whose default is 6 is logged as 8 -&gt; 6 and saved as
        /// 6.
        /// </summary>
        private static float Bind(string section, string name, float defaultValue, string description, float max = 50f, bool rebalanced = false)
        {
            ConfigEntry<float> entry = Config.BindAndOptions(section, name, defaultValue, 0f, max, description, true);

            // Checking for a difference keeps entries that already match out of the log and avoids
            // a needless write.
            if (rebalanced && rebalance && entry.Value != defaultValue)
            {
                Log.Info($"[Hexcaster] balance patch: {section} / {name} {entry.Value} -> {defaultValue}");
                entry.Value = defaultValue;
            }

            // Returns the value after any reset, so the caller receives the patched number during
            // the run that applies the patch.
            return entry.Value;
        }
    }
}
