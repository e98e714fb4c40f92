/*
 * Keeps every balance number for the hero, either as public static fields that other code can
 * change while running or as constants that cannot change. HexcasterTokens interpolates many of
 * these into the ability text when it runs, so that text keeps the values from that moment. A
 * later change to a static field leaves text that was already added unchanged. The text multiplies
 * coefficients and fractions by 100 to show them as percentages.
 */
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    // all the numbers in one place so they're easy to tune
    public static class HexcasterStaticValues
    {
        public static float moveSpeed = 6.3f;
        public static float runAnimationSpeed = 0.8f;
        public static string lobbyPortal = "Artifact";
        // rapier
        public static float rapierDamageCoefficient = 1.6f;
        public static float sweepDamageCoefficient = 4.5f;
        /// <summary>
        /// Unlike the static fields, a const has its value copied by the compiler into every place
        /// that reads it, so changing it means rebuilding that code, and it cannot be changed at
        /// run time.
        /// </summary>
        public const float sweepWidth = 13f;
        public const float sweepReach = 7.5f;
        // sword, handgun, bomb
        public const float swordDamageCoefficient = 2.8f;
        public const float gunDamageCoefficient = 4.2f;
        public const float bombDamageCoefficient = 16f;
        // eldritch blast
        public static float eldritchBlastDamageCoefficient = 4f;
        public static float eldritchBlastSpeed = 130f;
        public const float eldritchHomingRange = 40f;
        public const float eldritchHomingAngle = 60f;
        public const float eldritchHomingTurnSpeed = 540f;
        // mobility
        public static float mistyStepDistance = 15f;
        public static float mistyStepCooldown = 4f;
        /// <summary>
        /// Shown in the Misty Step text as a plain count: Holds 2 charges.
        /// </summary>
        public const int mistyStepCharges = 2;
        public const float mistySwapRange = 60f;
        public const float mistySwapAngle = 12f;
        // utility: the hex
        public static float hexDuration = 6f;
        public static float hexDamageBonus = 0.15f;           // +15% damage taken from the caster
        public static float hexKillHealFraction = 0.03f;      // 3% health back when a hexed thing dies
        public static float hexSpreadRange = 20f;
        public const float hexRange = 60f;
        public const float hexAimAngle = 15f;
        // special: hexblade's curse
        public static float curseCooldown = 12f;
        public static float curseRadius = 20f;
        public static float curseDamageCoefficient = 3f;
        public static float curseBrandDuration = 6f;           // cursebranded means: your hits hex, and hex spreads
        /// <summary>
        /// An int, so the Cursebrand keyword reads 3 enemies with no decimal part.
        /// </summary>
        public static int curseBrandSpreadCount = 3;
        public static float curseWitherDuration = 8f;
        /// <summary>
        /// Shown times 100 as 60% damage per second; curseWitherInterval and curseWitherRange are
        /// not in the text.
        /// </summary>
        public static float curseWitherDamagePerSecond = 0.6f;
        public const float curseWitherInterval = 0.5f;
        public static float curseWitherRange = 50f;
        // special: arms of hadar
        public static float hadarDuration = 10f;
        public static float hadarCooldown = 16f;
        public static float hadarRadius = 15f;
        public static float hadarInitialDamageCoefficient = 2f;
        /// <summary>
        /// The Arms of Hadar text leaves this out and mentions only hadarTargetsPerLash (3) within
        /// hadarRadius (15m).
        /// </summary>
        public static int hadarInitialTargets = 8;
        public static float hadarLashDamageCoefficient = 1.2f;
        public static float hadarLashInterval = 0.5f;
        public const float hadarProcCoefficient = 0.5f;
        public static int hadarTargetsPerLash = 3;

        // what a hit on a HEXED enemy does to its timer
        public static float rapierHexExtend = 0.5f;

        // summoning: an accursed specter - a ghostly copy of a hexed thing you killed
        public static float specterDuration = 12f;
        public static int specterMax = 3;
        public static float specterStatFraction = 0.5f;       // fraction of the dead thing's max hp and damage
        public static bool specterAllowBosses = true;
        /// <summary>
        /// The boss specter values appear in no text; the Accursed Specter keyword shows only
        /// specterStatFraction (0.5 as 50%), specterDuration and specterMax.
        /// </summary>
        public static float specterBossDuration = 8f;
        public static float specterBossStatFraction = 0.4f;

        // patron's favor: hit hexed things, kill them, fill the meter; then the patron comes
        public const float favorMax = 100f;
        public static float favorPerPrimaryHit = 1.5f;
        public static float favorPerSecondaryHit = 3f;
        public static float favorPerSpecialHit = 2f;
        public static float favorPerKill = 6f;
        public static float favorPerEliteKill = 12f;
        public static float favorPerBossKill = 25f;
        public static float favorDrainDelay = 6f;
        public static float favorDrainRate = 5f;

        // the patron
        public static float patronDuration = 12f;
        public static float patronDamageCoefficient = 6f;
        public static float patronStrikeInterval = 1.5f;
        public static float patronStrikeRadius = 5f;
        public static float patronRange = 45f;
        public static float patronDurationPerSpecter = 2f;
        public static float patronDamagePerSpecter = 0.25f;
        public static float patronTimePerKill = 0.5f;
        public static float patronTimePerEliteKill = 1f;
        public static float patronTimePerBossKill = 2f;
        /// <summary>
        /// The Patron keyword text shows only patronDuration and the per-specter bonuses, not this
        /// cap or the patronTimePer values.
        /// </summary>
        public static float patronMaxDuration = 30f;
        public static int patronExtraBlastBeams = 2;
        public const float patronFlySpeed = 32f;
    }
}
