/*
 * Holds the character's tuning numbers in one static class with no behaviour of its own. The const
 * values are fixed when the code is compiled and are copied into each place that reads them, so
 * changing one means rebuilding everything that uses it. The static fields can be reassigned while
 * the game runs. The token builder reads many of these values when it writes the skill
 * descriptions, so the numbers players read come from here rather than being typed into the text.
 */
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static partial class HexcasterStaticValues
    {
        // Cursed Edge sweeping slash
        public const float sweepWidth = 13f;
        public const float sweepReach = 9.5f;
        /// <summary>
        /// This is a damage coefficient that the descriptions show as a percentage through Pct, so
        /// 4.4 reads as 440% damage in the Cursed Edge text.
        /// </summary>
        public static float sweepDamageCoefficient = 4.4f;

        // Eldritch Bolt homing
        public const int eldritchBlastCharges = 2;
        public const float eldritchHomingRange = 40f;
        public const float eldritchHomingAngle = 60f;
        public const float eldritchHomingTurnSpeed = 540f;

        // Veil Step keeps two dash charges
        public const int mistyStepCharges = 2;

        // The Patron's Influence
        public const float curseWitherInterval = 0.5f;

        // Patron's Favor (passive)
        public const float favorMax = 100f;

        // The Patron's Armour
        public const float patronFlySpeed = 32f;
        public const float graspStopDistance = 3.5f;
        public const float graspSelfSpeed = 45f;
        public const float agathysRetaliateCooldown = 0.25f;
        public const float hungerInterval = 0.5f;
        public const float patronBlastMinRadius = 8f;

        // Hexbreaker reach
        public const float hexbreakerReach = 11f;
        public const float hexbreakerPatronConeAngle = 75f;
        public const float mistySwapRange = 60f;
        public const float mistySwapAngle = 12f;

        // you can change either of these, but i wouldn't go any higher or lower.
        public static float moveSpeed = 6.3f;
        public static float runAnimationSpeed = 0.8f;

        public static string lobbyPortal = "Shop";

        public static float modelSize = 1.15f;

        // Primary: Cursed Edge
        public static float rapierDamageCoefficient = 1.6f;

        // Secondary: Eldritch Bolt
        public static float eldritchBlastDamageCoefficient = 3.2f;
        public static float eldritchBlastSpeed = 170f;

        // Utility: Misty Step
        public static float mistyStepDistance = 15f;
        public static float mistyStepCooldown = 4f;

        // hex
        public static float hexDuration = 6f;
        /// <summary>
        /// This is a fraction in the 0 to 1 range. The Hex keyword shows it as "+15%" damage, and
        /// the kill heal fraction below, 0.03, reads as a 3% heal.
        /// </summary>
        public static float hexDamageBonus = 0.15f;
        public static float hexKillHealFraction = 0.03f;
        public static float hexSpreadRange = 20f;

        // Special: The Patron's Influence
        public static float curseCooldown = 12f;
        public static float curseRadius = 20f;
        public static float curseDamageCoefficient = 2.2f;
        public static float curseBrandDuration = 6f;
        public static int curseBrandSpreadCount = 3;
        public static float curseWitherDuration = 8f;
        public static float curseWitherDamagePerSecond = 0.35f;
        public static float curseWitherRange = 50f;

        // Scepter
        public static float scepterRadiusMultiplier = 1.5f;
        /// <summary>
        /// The scepter description multiplies the base curse values by these before formatting: a
        /// radius of 20 times 1.5 shows as a 30m burst, and a coefficient of 2.2 times 1.5 shows as
        /// 330% damage.
        /// </summary>
        public static float scepterDamageMultiplier = 1.5f;
        public static float scepterCursebrandDuration = 10f;
        /// <summary>
        /// This multiplies the base wither rate in the scepter text: 0.35 per second times 2 reads
        /// as 70% damage per second.
        /// </summary>
        public static float scepterWitherMultiplier = 2f;

        public static float rapierHexExtend = 0.5f;

        // bound specters
        public static float specterDuration = 15f;
        /// <summary>
        /// This whole number is printed as it is into the Bound Specter keyword, which reads "Up to
        /// 3 at once".
        /// </summary>
        public static int specterMax = 3;
        public static float specterStatFraction = 0.5f;
        public static float specterOpacity = 0.7f;

        // Patron's Favor
        public static float favorPerPrimaryHit = 1.5f;
        public static float favorPerSecondaryHit = 3f;
        public static float favorPerSpecialHit = 2f;
        public static float favorPerKill = 6f;
        public static float favorPerEliteKill = 12f;
        public static float favorPerBossKill = 25f;
        public static float favorDrainDelay = 6f;
        public static float favorDrainRate = 5f;

        // The Patron (roaming summon)
        public static float patronDuration = 12f;
        public static float patronDamageCoefficient = 4.2f;
        public static float patronStrikeInterval = 1.5f;
        public static float patronStrikeRadius = 5f;
        public static float patronRange = 45f;
        public static float patronDurationPerSpecter = 2f;
        /// <summary>
        /// The Patron keyword shows this per consumed specter as "+15% damage", next to the 2 extra
        /// seconds from patronDurationPerSpecter.
        /// </summary>
        public static float patronDamagePerSpecter = 0.15f;
        public static float patronTimePerKill = 1.5f;
        public static float patronTimePerEliteKill = 3f;
        public static float patronTimePerBossKill = 6f;
        public static float patronMaxDuration = 30f;

        // the whispers
        public static bool whispersEnabled = true;
        public static float whisperMinInterval = 240f;
        public static float whisperMaxInterval = 420f;
        public static float whisperMinGap = 90f;

        // Soul Siphon
        public static float lifedrinkerDamageCoefficient = 2.6f;
        public static float lifedrinkerHealFraction = 0.12f;

        // The Patron's Armour abilities
        public static float graspDamageCoefficient = 3f;
        public static float graspCooldown = 6f;
        public static float graspRange = 60f;
        /// <summary>
        /// The Aegis text shows this barrier fraction as 30% of health. With the Patron out, that
        /// text calls the barrier and the returned damage "2x" stronger, using
        /// agathysPatronMultiplier.
        /// </summary>
        public static float agathysBarrierFraction = 0.3f;
        public static float agathysDuration = 8f;
        public static float agathysCooldown = 8f;
        public static float agathysRetaliateCoefficient = 2.5f;
        public static float hungerCooldown = 14f;
        public static float hungerRadius = 9f;
        public static float hungerDuration = 6f;
        public static float hungerDamagePerSecond = 0.75f;
        public static float hungerCastRange = 40f;

        // Patron synergies
        public static float patronArcDamageCoefficient = 1.2f;
        public static int patronArcBounces = 3;
        public static float patronBlastRadiusMultiplier = 2.5f;
        public static float mistyCutWidth = 3f;
        public static float mistyCutDamageCoefficient = 3f;
        public static float stormDamageCoefficient = 0.35f;
        /// <summary>
        /// Both bolt counts are whole numbers placed straight into the Eldritch Storm text: 10
        /// bolts normally and 16 while the Patron is out.
        /// </summary>
        public static int stormBolts = 10;
        public static int stormPatronBolts = 16;
        public static float stormCooldown = 5f;

        // Hexbreaker
        public static float hexbreakerPunchDamageCoefficient = 1.7f;
        public static float hexbreakerBashDamageCoefficient = 3.4f;
        public static float hexbreakerSlamDamageCoefficient = 6f;
        /// <summary>
        /// This goes through Num with a literal "m" added, so 22 reads as a 22m cone in the
        /// Hexbreaker text.
        /// </summary>
        public static float hexbreakerPatronShockwaveLength = 22f;

        // Patron upgrades to the new skills
        public static float agathysPatronMultiplier = 2f;
        /// <summary>
        /// The curse descriptions subtract one from this before Pct, so 1.5 reads as "50% bigger".
        /// The wither multiplier below is printed through Num as "2x".
        /// </summary>
        public static float cursePatronRadiusMultiplier = 1.5f;
        public static float cursePatronWitherMultiplier = 2f;

        public static int patronExtraBlastBeams = 0;
    }
}
