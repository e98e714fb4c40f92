/*
 * Reads every balance value for the character from the settings file into HexcasterStaticValues,
 * passing each static's current value as the default and then writing the file's value back into
 * that static. A stored balance version decides whether entries tagged as rebalanced in a newer
 * patch are reset to the code default. Init reads that version first and bumps the stored entry to
 * BalanceVersion, and Bind compares each tagged entry against the old number kept in
 * storedBalanceVersion. Once a patch has run, the stored version matches, so later edits by the
 * user survive every launch.
 */
using System;
using BepInEx.Configuration;
using RoR2.Skills;
using R2API;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    //the survivor's settings, each one a slider/dropdown in Risk of Options.
    public static class HexcasterConfig
    {
        /// <summary>
        /// Current balance patch number. Raising it, together with a matching rebalancedIn on the
        /// changed entries, resets those entries once on every existing settings file whose stored
        /// version is lower.
        /// </summary>
        private const int BalanceVersion = 13;
        /// <summary>
        /// The version the file held before this launch. It keeps that old number even after the
        /// entry itself is bumped, so every Bind call in the same Init still sees what the file
        /// had. Bind reads it, so it must be set before the first Bind runs.
        /// </summary>
        private static int storedBalanceVersion;

        /// <summary>
        /// Must run while the statics still hold the code defaults, since each one is passed in as
        /// the default and then overwritten by the file's value. The only order that matters is
        /// that the version is read before any Bind.
        /// </summary>
        public static void Init()
        {
            // the mod's rebalance of the config is applied here once; your own edits (the file
            // and the in-game menu) aren't touched after that.
            var balance = Modules.Config.BindAndOptions(
                "0. Body", "Balance version", 0,
                "Used by the mod to apply balance patches to this file once. Leave it alone.", false);
            // A file without this entry gives 0, so every tagged entry passes the version test,
            // and Bind then rewrites only those whose saved value differs from the code default.
            storedBalanceVersion = balance.Value;
            // Example: a file stored at 11 is below 13, so it is bumped to 13 and entries tagged
            // 12 or 13 are reset this launch. On the next launch 13 < 13 is false and nothing is
            // reset again.
            if (storedBalanceVersion < BalanceVersion)
            {
                Log.Info($"[Hexcaster] applying balance patch {BalanceVersion} to the config (was {storedBalanceVersion})");
                // Only the stored entry changes here; storedBalanceVersion keeps the old number
                // for the rest of Init.
                balance.Value = BalanceVersion;
            }

            // 0. Overall
            HexcasterStaticValues.moveSpeed = Bind("0. Body", "Move speed",
                HexcasterStaticValues.moveSpeed, "Base movement speed. Most survivors use 7.", 50);
            // Bind's optional numbers are, in order, the slider maximum and rebalancedIn. This
            // slider runs from 0 to 3 and, with no rebalancedIn, is never reset by a balance
            // patch.
            HexcasterStaticValues.runAnimationSpeed = Bind("0. Body", "Run animation speed",
                HexcasterStaticValues.runAnimationSpeed, "How fast the run and sprint animations play. 1 = normal, lower = slower, longer-looking strides. Doesn't change how fast he moves.", 3);
            // The portal is a named choice bound without a slider range, so it can't go through
            // Bind and gets its own one-off reset just below.
            var lobbyPortal = Modules.Config.BindAndOptions(
                "0. Body", "Lobby portal", HexcasterStaticValues.lobbyPortal,
                "Which of the game's portals the character-select intro uses (recoloured green): Artifact, Void, Shop, Celestial, Gold, Arena, DeepVoid, or Custom for the hand-built one.", false);
            // Files saved before version 10 get the portal forced back to the code default once;
            // from version 10 on, the user's pick is kept.
            if (storedBalanceVersion < 10 && lobbyPortal.Value != HexcasterStaticValues.lobbyPortal)
            {
                lobbyPortal.Value = HexcasterStaticValues.lobbyPortal;
            }
            // Replaces the default with whatever the file now holds, which may be the value just
            // reset above.
            HexcasterStaticValues.lobbyPortal = lobbyPortal.Value;
            HexcasterStaticValues.modelSize = Bind("0. Body", "Size",
                HexcasterStaticValues.modelSize, "How big he is. 1 = the size he was built at; 1.15 = a little taller than Commando.", 2);

            // 1. Pact Rapier
            const string rapier = "1. Pact Rapier";
            // A file stored below 11 loses a changed thrust damage once and takes the code
            // default, while a file already at 11 or above keeps it. Example: stored 10, saved 1.5
            // against a default of 1.2 gives a reset to 1.2 and a log line.
            HexcasterStaticValues.rapierDamageCoefficient = Bind(rapier, "Thrust damage",
                HexcasterStaticValues.rapierDamageCoefficient, "Damage of the two thrusts. 1 = 100% damage.", rebalancedIn: 11);
            HexcasterStaticValues.sweepDamageCoefficient = Bind(rapier, "Sweep damage",
                HexcasterStaticValues.sweepDamageCoefficient, "Damage of the big third slash, which Hexes everything it hits.", rebalancedIn: 11);

            // 2. Eldritch Blast
            const string blast = "2. Eldritch Blast";
            HexcasterStaticValues.eldritchBlastDamageCoefficient = Bind(blast, "Damage",
                HexcasterStaticValues.eldritchBlastDamageCoefficient, "1 = 100% damage.", rebalancedIn: 11);
            // The slider goes up to 300 m/s. The 3 is rebalancedIn, so only files older than
            // version 3 are reset.
            HexcasterStaticValues.eldritchBlastSpeed = Bind(blast, "Speed",
                HexcasterStaticValues.eldritchBlastSpeed, "How fast the bolt flies, in metres per second.", 300, 3);

            // 2b. Misty Step
            const string step = "2b. Misty Step";
            HexcasterStaticValues.mistyStepDistance = Bind(step, "Distance",
                HexcasterStaticValues.mistyStepDistance, "Metres travelled per step (grows with movement speed).");
            HexcasterStaticValues.mistyStepCooldown = Bind(step, "Cooldown",
                HexcasterStaticValues.mistyStepCooldown, "Seconds to recharge each of the 2 charges.");

            // 3. Hex
            const string hex = "3. Hex";
            // The slider goes up to 50 seconds, and files older than version 2 are reset.
            HexcasterStaticValues.hexDuration = Bind(hex, "Duration",
                HexcasterStaticValues.hexDuration, "Seconds a Hex lasts.", 50, 2);
            HexcasterStaticValues.hexDamageBonus = Bind(hex, "Damage bonus",
                HexcasterStaticValues.hexDamageBonus, "Extra damage hexed enemies take from you. 0.15 = +15%.");
            // rebalancedIn is BalanceVersion itself, so this entry is reset on any file older than
            // the current patch, and again each time BalanceVersion rises. The slider stops at
            // 0.25, which is 25% of max health per kill.
            HexcasterStaticValues.hexKillHealFraction = Bind(hex, "Heal on kill",
                HexcasterStaticValues.hexKillHealFraction, "Fraction of max health you heal whenever a hexed enemy dies, whoever killed it. 0.03 = 3%. Anything from 0.01 to 0.05 is reasonable.", 0.25f, rebalancedIn: HexcasterConfig.BalanceVersion);
            HexcasterStaticValues.hexSpreadRange = Bind(hex, "Spread range",
                HexcasterStaticValues.hexSpreadRange, "How far (metres) a Hex jumps when its target dies.", 50, 2);

            // 4. Hexblade Curse
            const string curse = "4. Hexblade Curse";
            HexcasterStaticValues.curseCooldown = Bind(curse, "Cooldown",
                HexcasterStaticValues.curseCooldown, "Seconds before you can cast it again.", 120);
            HexcasterStaticValues.curseRadius = Bind(curse, "Radius",
                HexcasterStaticValues.curseRadius, "How far (metres) the curse-burst reaches.", 100);
            HexcasterStaticValues.curseDamageCoefficient = Bind(curse, "Damage",
                HexcasterStaticValues.curseDamageCoefficient, "Damage of the burst. 2.2 = 220% damage.", 50, 3);
            HexcasterStaticValues.curseBrandDuration = Bind(curse, "Cursebrand duration",
                HexcasterStaticValues.curseBrandDuration, "Seconds afterwards in which every hit you land Hexes.");
            // Integer settings are bound as float sliders and cast back. The cast truncates toward
            // zero, so a slider value of 2.7 becomes 2 jumps.
            HexcasterStaticValues.curseBrandSpreadCount = (int)Bind(curse, "Cursebrand spread",
                HexcasterStaticValues.curseBrandSpreadCount, "While Cursebranded, how many enemies a Hex jumps to when its target dies.", 10);
            HexcasterStaticValues.curseWitherDuration = Bind(curse, "Wither duration",
                HexcasterStaticValues.curseWitherDuration, "Seconds after casting in which hexed enemies near you slowly lose health.", 60);
            // The slider goes up to 20, which is 2000% per second, and files older than version 3
            // are reset.
            HexcasterStaticValues.curseWitherDamagePerSecond = Bind(curse, "Wither damage per second",
                HexcasterStaticValues.curseWitherDamagePerSecond, "Damage each hexed enemy takes per second while withering. 0.35 = 35% damage per second.", 20f, 3);
            HexcasterStaticValues.curseWitherRange = Bind(curse, "Wither range",
                HexcasterStaticValues.curseWitherRange, "How far from you (metres) hexed enemies wither.", 200);

            // 4b. Ancient Scepter
            const string scepter = "4b. Ancient Scepter";
            HexcasterStaticValues.scepterRadiusMultiplier = Bind(scepter, "Radius multiplier",
                HexcasterStaticValues.scepterRadiusMultiplier, "With Ancient Scepter, Hexblade's Dominion's burst is this much bigger.", 5);
            HexcasterStaticValues.scepterDamageMultiplier = Bind(scepter, "Damage multiplier",
                HexcasterStaticValues.scepterDamageMultiplier, "With Ancient Scepter, the burst does this much more damage.", 10);
            HexcasterStaticValues.scepterCursebrandDuration = Bind(scepter, "Cursebrand duration",
                HexcasterStaticValues.scepterCursebrandDuration, "With Ancient Scepter, seconds of Cursebrand after casting.", 60);
            HexcasterStaticValues.scepterWitherMultiplier = Bind(scepter, "Wither multiplier",
                HexcasterStaticValues.scepterWitherMultiplier, "With Ancient Scepter, Withering does this much more damage.", 10);

            // 1 (again). Hex extending on hit
            HexcasterStaticValues.rapierHexExtend = Bind(rapier, "Hex extend per hit",
                HexcasterStaticValues.rapierHexExtend, "Seconds each rapier hit adds to a Hex (never past its full duration).");

            // 5. Accursed Specters
            const string specters = "5. Accursed Specters";
            // The slider goes up to 120 seconds; the 5 is rebalancedIn.
            HexcasterStaticValues.specterDuration = Bind(specters, "Duration",
                HexcasterStaticValues.specterDuration, "Seconds a specter lasts.", 120, 5);
            // Cast to int like the other counts, with a slider maximum of 50.
            HexcasterStaticValues.specterMax = (int)Bind(specters, "Max specters",
                HexcasterStaticValues.specterMax, "How many can be out at once. The oldest fades when a new one rises.", 50);
            HexcasterStaticValues.specterStatFraction = Bind(specters, "Strength",
                HexcasterStaticValues.specterStatFraction, "Fraction of the original enemy's health and damage. 0.5 = 50%.", 5, 2);
            // The slider tops out at 1, so opacity stays between 0 and 1. The 9 resets it on files
            // older than version 9.
            HexcasterStaticValues.specterOpacity = Bind(specters, "Opacity",
                HexcasterStaticValues.specterOpacity, "How solid specters look. 0.7 = 30% see-through, 1 = the full ghost glow.", 1, 9);

            // 6. Patron Favor
            const string favor = "6. Patron Favor";
            // The slider maximum is a full bar of Favor, and the 2 is rebalancedIn.
            HexcasterStaticValues.favorPerPrimaryHit = Bind(favor, "Per rapier hit",
                HexcasterStaticValues.favorPerPrimaryHit, "Favor (out of 100) per rapier hit on a hexed enemy.", HexcasterStaticValues.favorMax, 2);
            HexcasterStaticValues.favorPerSecondaryHit = Bind(favor, "Per Eldritch Blast hit",
                HexcasterStaticValues.favorPerSecondaryHit, "Favor per Eldritch Blast hit on a hexed enemy.", HexcasterStaticValues.favorMax);
            HexcasterStaticValues.favorPerSpecialHit = Bind(favor, "Per Hexblade Curse hit",
                HexcasterStaticValues.favorPerSpecialHit, "Favor per Hexblade's Curse hit on an already-hexed enemy.", HexcasterStaticValues.favorMax);
            HexcasterStaticValues.favorPerKill = Bind(favor, "Per hexed kill",
                HexcasterStaticValues.favorPerKill, "Favor when a hexed enemy dies.", HexcasterStaticValues.favorMax, 2);
            HexcasterStaticValues.favorPerEliteKill = Bind(favor, "Per hexed elite kill",
                HexcasterStaticValues.favorPerEliteKill, "Favor when a hexed elite dies (instead of the normal amount).", HexcasterStaticValues.favorMax, 2);
            HexcasterStaticValues.favorPerBossKill = Bind(favor, "Per hexed boss kill",
                HexcasterStaticValues.favorPerBossKill, "Favor when a hexed boss dies.", HexcasterStaticValues.favorMax, 2);
            HexcasterStaticValues.favorDrainDelay = Bind(favor, "Drain delay",
                HexcasterStaticValues.favorDrainDelay, "Seconds without gaining Favor before it starts draining.", 60);
            HexcasterStaticValues.favorDrainRate = Bind(favor, "Drain rate",
                HexcasterStaticValues.favorDrainRate, "Favor lost per second while draining.", HexcasterStaticValues.favorMax, 2);

            // 7. Patron
            const string patron = "7. Patron";
            HexcasterStaticValues.patronDuration = Bind(patron, "Duration",
                HexcasterStaticValues.patronDuration, "Seconds the Patron fights.", 120);
            HexcasterStaticValues.patronDamageCoefficient = Bind(patron, "Strike damage",
                HexcasterStaticValues.patronDamageCoefficient, "Damage of each Patron strike. 4.2 = 420% damage.", 50, 3);
            HexcasterStaticValues.patronStrikeInterval = Bind(patron, "Strike interval",
                HexcasterStaticValues.patronStrikeInterval, "Seconds between strikes (shorter with attack speed).");
            HexcasterStaticValues.patronDurationPerSpecter = Bind(patron, "Duration per specter",
                HexcasterStaticValues.patronDurationPerSpecter, "Extra seconds for each specter the Patron consumes on arrival.");
            HexcasterStaticValues.patronDamagePerSpecter = Bind(patron, "Damage per specter",
                HexcasterStaticValues.patronDamagePerSpecter, "Extra damage for each specter consumed. 0.15 = +15%.", 50, 3);
            // The 10 is the slider maximum and the 5 is rebalancedIn. Boss kills below allow up to
            // 30 seconds.
            HexcasterStaticValues.patronTimePerKill = Bind(patron, "Time per hexed kill",
                HexcasterStaticValues.patronTimePerKill, "Seconds the Patron stays longer for each hexed enemy that dies while it's out.", 10, 5);
            HexcasterStaticValues.patronTimePerEliteKill = Bind(patron, "Time per hexed elite kill",
                HexcasterStaticValues.patronTimePerEliteKill, "Seconds added for a hexed elite.", 10, 5);
            HexcasterStaticValues.patronTimePerBossKill = Bind(patron, "Time per hexed boss kill",
                HexcasterStaticValues.patronTimePerBossKill, "Seconds added for a hexed boss.", 30, 5);
            // Only the cap is stored here. Init doesn't compare it with patronDuration or the
            // per-kill times.
            HexcasterStaticValues.patronMaxDuration = Bind(patron, "Max time left",
                HexcasterStaticValues.patronMaxDuration, "Kills can't push the Patron's remaining time past this.", 300);
            HexcasterStaticValues.patronArcDamageCoefficient = Bind(patron, "Hexblade arc damage",
                HexcasterStaticValues.patronArcDamageCoefficient, "While the Patron is out, Hexblade hits release eldritch arcs that chain between enemies. 1.2 = 120% damage per arc.");
            HexcasterStaticValues.patronArcBounces = (int)Bind(patron, "Hexblade arc bounces",
                HexcasterStaticValues.patronArcBounces, "How many enemies each arc jumps to.", 10);
            HexcasterStaticValues.patronBlastRadiusMultiplier = Bind(patron, "Eldritch Blast explosion size",
                HexcasterStaticValues.patronBlastRadiusMultiplier, "How much bigger Eldritch Blast's explosion is while the Patron is out (at least 8m).", 10);
            HexcasterStaticValues.mistyCutWidth = Bind(patron, "Misty Step cut width",
                HexcasterStaticValues.mistyCutWidth, "While the Patron is out, Misty Step cuts and Hexes every enemy within this far (metres) of the path you dash along.", 20f);
            HexcasterStaticValues.mistyCutDamageCoefficient = Bind(patron, "Misty Step cut damage",
                HexcasterStaticValues.mistyCutDamageCoefficient, "Damage to each enemy Misty Step cuts through. 3 = 300% damage.");

            // 7 (again). Patron's interactions with the alt skills
            HexcasterStaticValues.hexbreakerPatronShockwaveLength = Bind(patron, "Hexbreaker shockwave length",
                HexcasterStaticValues.hexbreakerPatronShockwaveLength, "How far Hexbreaker's slam shockwave reaches (metres). The slam is its third hit while the Patron is out.", 100f, 7);
            HexcasterStaticValues.stormPatronBolts = (int)Bind(patron, "Eldritch Storm bolts",
                HexcasterStaticValues.stormPatronBolts, "How many bolts Eldritch Storm fires while the Patron is out.", 50);
            HexcasterStaticValues.agathysPatronMultiplier = Bind(patron, "Armor of Agathys multiplier",
                HexcasterStaticValues.agathysPatronMultiplier, "While the Patron is out, Armor of Agathys's barrier and retaliation damage are multiplied by this.", 10);
            HexcasterStaticValues.cursePatronRadiusMultiplier = Bind(patron, "Hexblade Influence size",
                HexcasterStaticValues.cursePatronRadiusMultiplier, "While the Patron is out, Hexblade's Influence's burst is this much bigger.", 5);
            HexcasterStaticValues.cursePatronWitherMultiplier = Bind(patron, "Hexblade Influence wither",
                HexcasterStaticValues.cursePatronWitherMultiplier, "While the Patron is out, Withering from Hexblade's Influence does this much more damage.", 10);

            // 7b. Patron while away
            const string whispers = "7b. Patron Whispers";
            // A true/false setting with no slider and no rebalance. Only .Value is kept, so the
            // static holds the file's choice from here on.
            HexcasterStaticValues.whispersEnabled = Modules.Config.BindAndOptions(
                whispers, "Enabled", HexcasterStaticValues.whispersEnabled,
                "Whether the Patron speaks to you at all. Turn it off here to silence it whatever the Patron's Voice loadout option (character select) says.", true).Value;
            // Both interval sliders go up to 1200 seconds and are reset on files older than
            // version 12.
            HexcasterStaticValues.whisperMinInterval = Bind(whispers, "Min interval",
                HexcasterStaticValues.whisperMinInterval, "Fewest seconds between idle whispers.", 1200, 12);
            HexcasterStaticValues.whisperMaxInterval = Bind(whispers, "Max interval",
                HexcasterStaticValues.whisperMaxInterval, "Most seconds between idle whispers.", 1200, 12);
            HexcasterStaticValues.whisperMinGap = Bind(whispers, "Min gap",
                HexcasterStaticValues.whisperMinGap, "Fewest seconds between any two whispers. Arriving on the moon and the Mithrix fight's big moments ignore it.", 1200);

            // 8b. Hexbreaker
            const string hexbreaker = "8b. Hexbreaker (alt primary)";
            // Every skill damage coefficient tagged 11 is reset together on files older than
            // version 11.
            HexcasterStaticValues.hexbreakerPunchDamageCoefficient = Bind(hexbreaker, "Punch damage",
                HexcasterStaticValues.hexbreakerPunchDamageCoefficient, "Damage of the two shield punches. 1.4 = 140% damage.", rebalancedIn: 11);
            HexcasterStaticValues.hexbreakerBashDamageCoefficient = Bind(hexbreaker, "Bash damage",
                HexcasterStaticValues.hexbreakerBashDamageCoefficient, "Damage of the two-shield bash (the third hit), which Hexes everything it hits. 3.4 = 340% damage.", rebalancedIn: 11);
            HexcasterStaticValues.hexbreakerSlamDamageCoefficient = Bind(hexbreaker, "Shockwave damage",
                HexcasterStaticValues.hexbreakerSlamDamageCoefficient, "Damage of the shield-slam shockwave, the third hit while the Patron is out. It Hexes everything it hits.", rebalancedIn: 11);

            // 9b. Eldritch Storm
            const string storm = "9b. Eldritch Storm (alt secondary)";
            HexcasterStaticValues.stormDamageCoefficient = Bind(storm, "Damage per bolt",
                HexcasterStaticValues.stormDamageCoefficient, "0.35 = 35% damage.", rebalancedIn: 11);
            // Truncated to int like the other counts; the slider's 0-to-50 range allows 0.
            HexcasterStaticValues.stormBolts = (int)Bind(storm, "Bolts",
                HexcasterStaticValues.stormBolts, "How many bolts each cast fires.", 50);
            HexcasterStaticValues.stormCooldown = Bind(storm, "Cooldown",
                HexcasterStaticValues.stormCooldown, "Seconds before you can cast it again.", 60);

            // 8. Lifedrinker
            const string lifedrinker = "8. Lifedrinker (alt primary)";
            HexcasterStaticValues.lifedrinkerDamageCoefficient = Bind(lifedrinker, "Swing damage",
                HexcasterStaticValues.lifedrinkerDamageCoefficient, "Damage of each of the two heavy swings. 2.6 = 260% damage.", rebalancedIn: 11);
            // A maximum of 1 keeps the heal share at or below 100% of the damage dealt. The 0 is
            // rebalancedIn and means this entry is never reset.
            HexcasterStaticValues.lifedrinkerHealFraction = Bind(lifedrinker, "Heal fraction",
                HexcasterStaticValues.lifedrinkerHealFraction, "Share of the damage dealt to a hexed enemy that heals you. 0.12 = 12%.", 1, 0);

            // 9. Grasp of Hadar
            const string grasp = "9. Grasp of Hadar (alt secondary)";
            HexcasterStaticValues.graspDamageCoefficient = Bind(grasp, "Damage",
                HexcasterStaticValues.graspDamageCoefficient, "1 = 100% damage.", rebalancedIn: 11);
            HexcasterStaticValues.graspCooldown = Bind(grasp, "Cooldown",
                HexcasterStaticValues.graspCooldown, "Seconds before you can cast it again.", 60);
            HexcasterStaticValues.graspRange = Bind(grasp, "Range",
                HexcasterStaticValues.graspRange, "How far the tendril reaches, in metres.", 200);

            // 10. Armor of Agathys
            const string agathys = "10. Armor of Agathys (alt utility)";
            // The 1 is the slider maximum, 100% of max health, named separately from rebalancedIn.
            HexcasterStaticValues.agathysBarrierFraction = Bind(agathys, "Barrier",
                HexcasterStaticValues.agathysBarrierFraction, "Barrier gained, as a fraction of max health. 0.3 = 30%.", 1, rebalancedIn: 11);
            HexcasterStaticValues.agathysDuration = Bind(agathys, "Duration",
                HexcasterStaticValues.agathysDuration, "Seconds attackers are punished for (ends early if the barrier breaks).", 60, rebalancedIn: 11);
            HexcasterStaticValues.agathysCooldown = Bind(agathys, "Cooldown",
                HexcasterStaticValues.agathysCooldown, "Seconds before you can cast it again.", 120, rebalancedIn: 11);
            HexcasterStaticValues.agathysRetaliateCoefficient = Bind(agathys, "Retaliation damage",
                HexcasterStaticValues.agathysRetaliateCoefficient, "Damage dealt back to each enemy that hits you. 2.5 = 250% damage.", rebalancedIn: 11);

            // 11. Hunger
            const string hunger = "11. Hunger of Hadar (alt special)";
            HexcasterStaticValues.hungerCooldown = Bind(hunger, "Cooldown",
                HexcasterStaticValues.hungerCooldown, "Seconds before you can cast it again.", 120);
            HexcasterStaticValues.hungerRadius = Bind(hunger, "Radius",
                HexcasterStaticValues.hungerRadius, "Size of the void pocket, in metres.", 100);
            HexcasterStaticValues.hungerDuration = Bind(hunger, "Duration",
                HexcasterStaticValues.hungerDuration, "Seconds it lasts.", 60);
            HexcasterStaticValues.hungerDamagePerSecond = Bind(hunger, "Damage per second",
                HexcasterStaticValues.hungerDamagePerSecond, "Damage each enemy inside takes per second. 0.75 = 75% damage per second.", 20);
            HexcasterStaticValues.hungerCastRange = Bind(hunger, "Cast range",
                HexcasterStaticValues.hungerCastRange, "How far away you can place it, in metres.", 200);
        }

        // most values are fractions for the damage multiplier (0.75 = 75% base damage),
        // so sliders go to 50 (= 5000%) or 100 (= 10000%) for the big ones
        private static float Bind(string section, string name, float defaultValue, string description, float max = 50f, int rebalancedIn = 0)
        {
            // Every entry is bound with a range from 0 to max. The default is the static's value
            // that Init passed in.
            var entry = Modules.Config.BindAndOptions(section, name, defaultValue, 0f, max, description, true);
            // Resets only when all three hold: the entry is tagged (0 means never), the file
            // predates that tag, and the saved value differs from the default. The float != is
            // exact, so even a tiny edit counts as different. Example: rebalancedIn 11, stored 10,
            // saved 2.0, default 2.6 gives a reset to 2.6; with stored 11 the value stays 2.0.
            if (rebalancedIn > 0 && storedBalanceVersion < rebalancedIn && entry.Value != defaultValue)
            {
                Log.Info($"[Hexcaster] balance patch: {section} / {name} {entry.Value} -> {defaultValue}");
                entry.Value = defaultValue;
            }
            // Returns the value after any reset, and Init stores it in the static.
            return entry.Value;
        }
    }
}
