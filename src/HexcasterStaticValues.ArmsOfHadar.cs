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
    public static partial class HexcasterStaticValues
    {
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
    }
}
